/*
 * Checks and trims a byte image from the calculator. checkHeader tests a seven-byte signature and
 * a 16-bit value at bytes 8–9. getSize reads a length field from byte 10 onward through a nibble
 * cursor shared in buffered_byte, second_nib and count. getAdjBuffer then copies that many bytes.
 */
using System;

namespace Xcom
{
	class HP
	{
	
		byte[] buffer = null;
        byte buffered_byte = 0;
		bool second_nib = false;
		int count = 10;
		
		// HP49G+
		public HP(byte[] buffer) {
			this.buffer = buffer;
		}
		
		// Check HP Header
		public bool checkHeader() {
			byte[] chk_hdr = new byte[7] {0x48, 0x50, 0x48, 0x50, 0x34, 0x39, 0x2d}; // "HPHP49-"
			for (int i=0; i<7; i++) {
				if (buffer[i] != chk_hdr[i])
					return false;
			}
			byte[] prologue = new byte[2];
			prologue[0] = buffer[9];
			prologue[1] = buffer[8];
			// Byte 9 is the high byte and byte 8 the low byte; e.g. buffer[8]=0xE8 and
			// buffer[9]=0x29 give 0x29E8, which is accepted.
			switch (byteArrayToInt(prologue, 0)) {
				case 0x29E8:
					break;
				case 0x2B62:
					break;
				case 0x2DCC:
					break;
				case 0x2A2C:
					break;
				case 0x299D:
					break;
				case 0x2955:
					break;
				case 0x2BCC:
					break;
				case 0x2BEE:
					break;
				case 0x2C10:
					break;
				case 0x2B1E:
					break;
				case 0x2A4E:
					break;
				case 0x2B40:
					break;
				case 0x2A0A:
					break;
				case 0x26D5:
					break;
				case 0x26FE:
					break;
				default:
					return false;
			}
			return true;
			
		}
		
		public static int byteArrayToInt(byte[] b, int offset)
	    {
	        int value = 0;
	        for (int i = 0; i < 2; i++) {
	            int shift = (2 - 1 - i) * 8;
	            value += (b[i + offset] & 0x000000FF) << shift;
	        }
	        return value;
	    }
				
		// Nibble Functions
		byte readNibble() {
			byte rbt = 0;
			if (second_nib) {
				rbt = (byte)((buffered_byte & 0xF0) >> 4);
				second_nib = false;
			}
			else {
				rbt = buffer[count];
				count++;
				buffered_byte = rbt;
				rbt &= 0x0F;
				// At byte 10 the low nibble is skipped and the high one is returned at once, so
				// the nibble stream starts there and runs low-then-high from byte 11 on.
				if (count != 11)
					second_nib = true;
				else
					rbt = (byte)((buffered_byte & 0xF0) >> 4);
			}
			return rbt;
		}
		
		ulong readNibbles(ulong n, int c_nib) {
			byte rb;
			if (c_nib > 16) {
				Console.WriteLine("Maximum Nibbles Allowed to Read is 16!");
				return n;
			}
			n = 0;
			for (int i=0; (i < c_nib) && (count < buffer.Length); i++) {
				rb = readNibble();
				n |= (ulong)(rb << (i * 4));
			}
			return n;
		}
		
		// Read object size.
		// Return size.
		public ulong getSize() {
			// Resetting the cursor makes repeated calls agree. Example: a five-nibble field of 37
			// gives (37−5)/2 = 16, and 29 is returned if 29 is below the buffer length and the
			// header passes; otherwise the whole length is returned.
			second_nib = false;
			count = 10;
			ulong size = readNibbles(0, 5);
			size = ((size - 5) / 2);
			if (((int)(size + 13) < buffer.Length) && checkHeader())
				return (size + 13);
			else
				return (ulong)buffer.Length;
		}	
		
		// Adjust buffer size
		public byte[] getAdjBuffer() {
			int size = (int)getSize();
			byte[] retb = new byte[size];
			for (int i=0; i < size;i++) {
				retb[i] = buffer[i];
			}
			return retb;
		}
	}

}
