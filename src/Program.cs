/*
 * Sends a file to the calculator or receives one from it over USB with XModem. Send reads the
 * whole file and transmits it. Receive collects the blocks, trims them with HP and writes the
 * result. Each path opens the USB device before creating the XModem object and closes it
 * afterwards.
 */
using System;
using System.IO;

namespace Xcom
{
    class Program
    {

        private Program() {
		}
		
		public int Send(String filename) {
			//Get buffer
			FileStream fs = new FileStream(filename, FileMode.Open);
			int len = Convert.ToInt32(fs.Length);
			byte[] buffer = new byte[len];
			fs.Read(buffer, 0, len);
			fs.Close();
			//Open USB
			USBPort usb = new USBPort();
			usb.openDevice();
			//Send
			XModem xm = new XModem(usb);
			int retv = xm.XmodemTransmit(buffer, len);
			usb.closeDevice();
			usb = null;
			return retv;
		}
		
		public int Receive(String filename) {
			//Open USB
			USBPort usb = new USBPort();
			usb.openDevice();
			//Receive
			XModem xm = new XModem(usb);
			byte[] buf = xm.XModemReceive();
			if (buf != null) {
				// The output file is created before the header check, and an unrecognised header
				// only prints a warning, in which case getAdjBuffer keeps the whole received
				// buffer.
				FileStream fs = new FileStream(filename, FileMode.Create);
				//Check header
				HP hp = new HP(buf);
				if (!hp.checkHeader()) {
					Console.WriteLine("UNKNOWN TYPE/HEADER (only strObj)!!!!");
				}
				//Adjust buffer
				byte[] retb = hp.getAdjBuffer();
				//Save file
				fs.Write(retb, 0, retb.Length);
				fs.Close();
				usb.closeDevice();
				usb = null;
				return 0;
			}
			else {
				usb.closeDevice();
				usb = null;
				return -1;
			}
		}
	
        static int Main(string[] args)
        {	
			Console.WriteLine("Xcom.exe for HP49G+\t24/07/2008\tby Alex Sample (alex.sample@mail.example)");
			Console.WriteLine("\t\t\tCreated for Sample Institute");
			Console.WriteLine("");
			// A missing filename makes args[1] throw, and the catch turns that into -1. An option
			// other than "sx" or "rx" falls through to the usage text.
			if (args.Length != 0) {
				try {
					Program prg = new Program();
					if (args[0] == "sx") {
						return prg.Send(args[1]);
					}
					else if (args[0] == "rx") {
						return prg.Receive(args[1]);
					}
				}catch (Exception) {
					Console.WriteLine("Error !!!");
					return -1;
				}
			}
			Console.WriteLine("No or wrong arguments...");
			Console.WriteLine("Usage: Xcom [option] <filename>");
			Console.WriteLine("");
			Console.WriteLine("[option]: sx   - Send");
			Console.WriteLine("          rx   - Receive");
			return -1;
        }
		
    }
}
