/*
 * Runs XModem over a USBPort in both directions. XModemReceive answers with NAK and accepts
 * 128-byte SOH and 1024-byte STX blocks checked by an 8-bit sum. XmodemTransmit waits for the
 * receiver's mode character, then startTrans frames, checks and resends each block before sending
 * EOT. The fields c, i, retry, len, packetno and bufsz are shared between these methods, and len
 * and packetno are never reset.
 */
using System;
using System.Collections;

namespace Xcom
{
	public class XModem
	{
		
	    const byte SOH = 0x01;
	    const byte STX = 0x02;
	    const byte EOT = 0x04;
	    const byte ACK = 0x06;
	    const byte NAK = 0x15;
	    const byte CAN = 0x18;
	    const byte HPNAK = 0x21;
	    const byte HPCAN = 0x24;
	    const byte CTRLZ = 0x1A;
	    
	
		const ushort MAXRETRANS = 25;
		byte[] xbuff = new byte[1030]; // 1024 for XModem 1k + 3 head chars + 2 crc + nul	
		
		bool HPCRC = false;
	
		int bufsz;
		
	    int i, c;
	    int len = 0;
	    int retry;
		/// <summary>
		/// Stays -1 until the handshake; then it is 1 for the CRC modes and 0 for checksum mode,
		/// and it is also the extra length in the bufsz + 4 + crc frame.
		/// </summary>
		int crc = -1;
	    byte packetno = 1;
		
		USBPort port = null;
		
		public XModem(USBPort port) {
			this.port = port;
			Console.WriteLine("USB initialized");
		}		
				
		public byte[] XModemReceive() {
			Console.Out.WriteLine ("Ready to receive data ...");
	    	ArrayList ar = new ArrayList();	    	
		    int vpacketno = 1;
			int count = 0;
			// count tracks consecutive reads without a block header, and a SOH or STX resets it,
			// so 16 idle reads in a row end in the three-CAN abort below.
			while (count < 16) {
				count++;
	            try {
					c = port.ReadByte();
					// A zero byte, which is what ReadByte returns when its read fills nothing,
					// prompts a NAK, the XModem request for checksum mode.
					if (c == 0) {
	                	Console.Out.WriteLine ("Sending NAK...");
	                	writeByte(NAK);
						flushinput();
	            	}
	            } catch(Exception) {
	            	c = 0;
	            }
				if (c == SOH) {
					count = 0;
		            bufsz = 128;
		            Console.Out.WriteLine("Receiving data 128 B/block...");
		            xbuff[0] = (byte) c;
		            // The port reads 131 bytes (packet number, complement, 128 data bytes,
		            // checksum), which land in xbuff[1..131] behind the header byte.
		            port.ReadBytes128();
					byte[] buff = port.getBytes();
			        for (i = 0; i < bufsz + 3; ++i) {
			            xbuff[i + 1] = buff[i];
			        }
					// A block is kept only when the number matches its complement and the expected
					// count and the sum agrees; a failing block gets no reply.
					if (xbuff[1] ==(byte)~xbuff[2] && xbuff[1] == vpacketno && check(xbuff, 3,bufsz)) {
						for (i = 0; i < bufsz +3; ++i) {
							if (i >= 3)
				            	ar.Add(xbuff[i]);
				        }
		                writeByte(ACK);
						vpacketno++;
						if ( vpacketno >= 256 )
		                    vpacketno = 0;
					} 			
			   } else if ( c == STX ) {
					count = 0;
			        bufsz = 1024;
			        Console.Out.WriteLine("Receiving data 1024 B/block...");
			        xbuff[0] = (byte) c;
			        port.ReadBytes1024();
					//Get buffer
					byte[] buff = port.getBytes();
					//Copy to xbuff
			        for (i = 0; i < bufsz + 3; ++i) {
			            xbuff[i + 1] = buff[i];
			        }
					if ( xbuff[1] ==(byte)~xbuff[2] && xbuff[1] == vpacketno && check(xbuff, 3,bufsz) ) {
				        for (i = 0; i < bufsz +3; ++i) {
							if ( i >= 3 )
				            	ar.Add(xbuff[i]);
				        }
				        writeByte(ACK);
						vpacketno++;
						if (vpacketno >= 256)
		                    vpacketno = 0;
					} 
			   } else if (c == EOT) {
			       flushinput();
			       writeByte(ACK);
					// The result holds every data byte of every accepted block, padding included.
					byte[] ret = new byte[ar.Count];
					int pos = 0;
					foreach (byte val in ar) {
						ret[pos] = val;
						pos++;
					}
					Console.WriteLine("End of transmission");
					return ret;
			   } else if (c == CAN) {
			       // Only two CANs in a row cancel; a lone CAN is ignored.
			       if ((c = port.ReadByte()) == CAN) {
					   flushinput();
			           writeByte(ACK);
					   Console.WriteLine("Cancelled by remote");
					   return null;
			       }
			   }
			}
			writeByte(CAN);
			writeByte(CAN);
			writeByte(CAN);
			flushinput();
			return null;
		} // XModemReceive()

		/// <summary>
		/// Sums sz bytes in a byte that wraps mod 256 and compares the total with the next byte;
		/// e.g. 0x80 and 0x90 sum to 0x10.
		/// </summary>
		private bool check(byte[] buf, int index, int sz) {
		    int i;
		    byte cks = 0;
		    for (i = 0; i < sz; ++i) {
		        cks += buf[i + index];
			}
		    if ( cks == buf[sz+index] )
		        return true;
		    return false;
		}
		
		public int XmodemTransmit(byte[] src, int srcsz) {
			Console.WriteLine("Negotiating...");
		    for( retry=0; retry < 24; ++retry) {
		        // ReadByte returns a byte, so this test always passes, and the loop allows 24
		        // reads for 'C', 'D', NAK or two CANs.
		        if ((c = port.ReadByte())>= 0) {
		            switch (c) {
		            case 'C':
		                crc = 1;
						Console.WriteLine("CRC mode detected");
		                return startTrans(src, srcsz)<0?-1:0;
		            case 'D':
		                crc = 1;
						HPCRC = true;
						Console.WriteLine("CRCHP mode detected");
		                return startTrans(src, srcsz)<0?-1:0;
		            case NAK:
		                crc = 0;
						Console.WriteLine("Checksum mode detected");
		                return startTrans(src, srcsz)<0?-1:0;
		            case CAN:
		                if ((c = port.ReadByte())== CAN) {
		                    writeByte(ACK);
							flushinput();
							Console.WriteLine("Remote cancelled transfer");
		                    return -1;
		                }
		                break;
		            }
		        }
		    }
		    writeByte(CAN);
		    writeByte(CAN);
		    writeByte(CAN);
		    flushinput();
		    return -2;
		}
		

		private int startTrans(byte[] src, int srcsz) {
			Console.WriteLine("Starting transfer " + src.Length + " bytes");
			// startpos falls by bufsz on every write, retries included, and 128-byte blocks are
			// used while it exceeds 1024, then 1024-byte blocks. Example: 1100 bytes give one
			// 128-byte block, which leaves 972, and then a 1024-byte block.
			int startpos = src.Length;
		    for(;;) {
		        if (startpos > 1024) {
		            bufsz = 128;
		            xbuff[0] = SOH;
		        } else {
		            bufsz = 1024;
		            xbuff[0] = STX;
		        }
		        xbuff[1] = packetno;
		        xbuff[2] = (byte)~packetno;
				
		        // len grows by whole blocks, so c goes negative once everything is acknowledged,
		        // which triggers EOT. When the data ends exactly on a block boundary, c is 0 and
		        // one extra block holding only CTRLZ and zeros is sent.
		        c = srcsz - len;
		        if (c > bufsz) c = bufsz;
		        if (c >= 0) {
		            xbuff = memset(xbuff, 3, 0, bufsz);
		            if (c == 0) {
		                xbuff[3] = CTRLZ;
					} else {
		                xbuff = memcpy(xbuff, 3, src, len, c);
		                if (c < bufsz) xbuff[3+c] = CTRLZ;
		            }
		            if (!HPCRC && crc == 1) {
		                ushort ccrc = CRC.CRC16_ccitt(xbuff,3,bufsz);
		                xbuff[bufsz+3] = (byte)((ccrc>>8) & 0xFF);
		                xbuff[bufsz+4] = (byte)(ccrc & 0xFF);
					} else if (HPCRC && crc == 1) {
		                ushort ccrc = CRC.CRCHP_ccitt(xbuff,3,bufsz);
		                xbuff[bufsz+3] = (byte)((ccrc>>8) & 0xFF);
		                xbuff[bufsz+4] = (byte)(ccrc & 0xFF);
					} else {
		                byte ccks = 0;
		                for (i = 3; i < bufsz+3; ++i) {
		                    ccks += xbuff[i];
		                }
		                xbuff[bufsz+3] = ccks;
		            }
					retry = 0; bool trans_ok = false;
					// Any reply other than ACK or a double cancel resends the same frame, up to 25
					// times.
					while ((retry < MAXRETRANS) && !trans_ok) {
						retry++;
		                port.Write(xbuff, 0, bufsz + 4 + crc);
						startpos -= bufsz;
		                if ((c = port.ReadByte()) >= 0 ) {
		                    if (c == ACK) {
		                        packetno++;
		                        len += bufsz;
		                        trans_ok = true;
		                    } else if (c == CAN || (c == HPCAN && HPCRC)) {
		                        if ((c = port.ReadByte())== CAN || (c == HPCAN && HPCRC)) {
		                            writeByte(ACK);
									flushinput();
		                            return -1;
		                        }
		                    }
		                }
					}
		            if (!trans_ok) {
						writeByte(CAN);
						writeByte(CAN);
						writeByte(CAN);
						flushinput();
		                return -4;
		            }
		        } else {
					// EOT is repeated up to 10 times, 500 ms apart, until an ACK comes; the method
					// then returns len, or -5 if no ACK arrived.
					for (retry = 0; retry < 10; ++retry) {
		                writeByte(EOT);
						System.Threading.Thread.Sleep(500);
		                if ((c = port.ReadByte())== ACK) {
							Console.WriteLine("End of transmission");
							break;
						}
		            }
					flushinput();
					return (c == ACK ? len : -5);
		        }
		    }
		}
		
		private void writeByte(byte b) {
			byte[] buf = new byte[1];
			buf[0] = b;
			port.Write(buf, 0, 1);
		}
		
		/// <summary>
		/// port.Flush only replaces the port's buffered frame; it does not read from the endpoint.
		/// </summary>
		private void flushinput() {
			port.Flush();
		}
		
		// Functions for xmodem
		private byte[] memset(byte[] xbuff, int index, byte c, int num) {
			for (int i = 0; i < num; i++)
				xbuff[ i + index] = c;
			return xbuff;
		}
		
		private byte[] memcpy(byte[] dest, int d_i, byte[] src, int d_s, int num) {
			for (int i = 0; i < num; i++)
				dest[ i + d_i] = src[ i + d_s];
			return dest;
		}
		
	}
}
