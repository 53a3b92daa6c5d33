// Stand-in for LibUsbDotNet's device enumeration: these machines have no USB device, so the only
// device listed is the HP49G+ stand-in, and only while HP49_STANDIN names the command that plays it.
using System;
using LibUsbDotNet.Usb;

namespace LibUsbDotNet
{
	public static class UsbGlobals
	{
		// A new list on every read, as if the bus were enumerated again
		public static UsbDeviceList DeviceList {
			get {
				UsbDeviceList list = new UsbDeviceList();
				string command = Environment.GetEnvironmentVariable("HP49_STANDIN");
				if (!string.IsNullOrEmpty(command))
					list.Add(new UsbDevice(command));
				return list;
			}
		}
	}
}
