using System;
using System.Diagnostics;
using LibUsbDotNet;
using LibUsbDotNet.Usb.Main;
using LibUsbDotNet.Usb;

namespace Xcom
{
	public class USBPort
	{
		
		// HP-49G+
        const int VENDOR_ID = 0x03F0; // Hewlett Packard Ent.
        const int PRODUCT_ID = 0x121; // HP-49G+
		
        UsbDeviceList mDevList = null;
        UsbDevice mDev = null;
		UsbEndpointWriter mEpWriter = null;
		UsbEndpointReader mEpReader = null;
		
		byte [] _bTemp;
		
		public USBPort() {
		}
		
		public byte[] getBytes() {
			// The array is handed out before Flush replaces _bTemp, so the caller keeps the filled
			// data.
			byte[] retb = _bTemp;
			Flush();
			return retb;
		}

		public int ReadBytes1024() {
			// 1027 = block number, complement, 1024 data bytes and a 1-byte checksum, since
			// SOH/STX was already read.
			int len = 1027;
			_bTemp = new byte[len];
			int readed = 0;
			while (readed < len) {
				// Loops until the frame is full; a read that times out (1000 ms) or fails ends a
				// short frame, which the block check then drops.
				int n = mEpReader.Read(_bTemp, readed, len - readed, 1000);
				if (n > 0)
					readed += n;
				else
					break;
			}
			return readed;
		}

		public int ReadBytes128() {
			int len = 131;
			_bTemp = new byte[len];
			int readed = 0;
			while (readed < len) {
				int n = mEpReader.Read(_bTemp, readed, len - readed, 1000);
				if (n > 0)
					readed += n;
				else
					break;
			}
			return readed;
		}
		
		public byte ReadByte() {
			byte [] readbuf = new byte[1];
			// The count read is ignored; on a timeout the zero-filled buffer gives back 0, which
			// callers treat as no data.
			mEpReader.Read(readbuf, 0, 1, 2000);
			return readbuf[0];		
		}
		
		
		public void Write(byte[] buf, int of, int size) {
			mEpWriter.Write(buf, of, size, 1000);
		}
		
		public void Flush() {
			if (_bTemp != null) {
				// Keeps the next buffer the same size as the last frame: 1027 for 1K blocks, 131
				// for 128-byte blocks.
				if (_bTemp.Length >= 1024)
					_bTemp = new byte[1027];
				else
					_bTemp = new byte[131];
			}	
		}
				
        // Show received bytes on Console
        private void showBytes(byte[] readBuffer, uint uiTransmitted) {
            string line = "";
            for (int i = 0; i < uiTransmitted; i++) {
                line = line + readBuffer[i].ToString("X2") + " ";
            }
            Console.WriteLine(line);
        }
		
		public void closeDevice() {		
			// Close device.
            if (mDev!=null) {
				Flush();
				if (mEpReader != null) {
					mEpReader.Dispose();
					mEpReader = null;
				}
				if (mEpWriter != null) {
					mEpWriter.Dispose();
					mEpWriter = null;
				}
                mDev.ReleaseInterface(0);
                mDev.SetConfiguration(0);
                mDev.Close();
				mDev =null;
            }
		}
		
		public void openDevice() {
			// Any device already open is released first, so calling this again reopens it cleanly.
			closeDevice();
			//Enumerate all available USB device
			mDevList = UsbGlobals.DeviceList;
			//Try to find your device
			foreach (UsbDevice dev in mDevList){
				//if found your device
				if (dev.Info.IdVendor == VENDOR_ID && dev.Info.IdProduct == PRODUCT_ID){
					mDev = dev;
					Console.WriteLine("Device: " + mDev.Info.ProductString + " - " + mDev.Info.ManufacturerString);
					//open connection to the device
					mDev.Open();
					//set configuration to one.
					int ret = mDev.SetConfiguration(1);
					Debug.Assert(ret == 0);
					//claim interface.
					ret = mDev.ClaimInterface(0);
					Debug.Assert(ret == 0);
					//open the endpoint reader and writer
					mEpReader = mDev.OpenBulkEndpointReader(ReadEndpoints.Ep01);
					mEpWriter = mDev.OpenBulkEndpointWriter(WriteEndpoints.Ep03);
					// Reads are polled by the calls above, so event-driven receive is turned off.
					mEpReader.DataReceivedEnabled = false;				
				}
			}
		}
    }
}
