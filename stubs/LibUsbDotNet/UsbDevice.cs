// Stand-in for a LibUsbDotNet device: the HP49G+ is played by a shell command (HP49_STANDIN)
// whose stdout is what the calculator sends and whose stdin is what it is sent.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using LibUsbDotNet.Usb.Main;

namespace LibUsbDotNet.Usb
{
	public class UsbDeviceList : List<UsbDevice>
	{
	}

	public class UsbDeviceInfo
	{
		public ushort IdVendor = 0x03F0;
		public ushort IdProduct = 0x0121;
		public string ProductString = "HP49G+ stand-in";
		public string ManufacturerString = "LibUsbDotNet stand-in";
	}

	public class UsbDevice
	{
		readonly string command;
		Process process = null;
		int configuration = 0;
		bool claimed = false;

		public UsbDeviceInfo Info = new UsbDeviceInfo();

		public UsbDevice(string command) {
			this.command = command;
		}

		// Starts the command that plays the calculator; its stderr stays on the console
		public void Open() {
			ProcessStartInfo psi = new ProcessStartInfo("/bin/sh");
			psi.ArgumentList.Add("-c");
			psi.ArgumentList.Add(command);
			psi.UseShellExecute = false;
			psi.RedirectStandardInput = true;
			psi.RedirectStandardOutput = true;
			process = Process.Start(psi);
		}

		public int SetConfiguration(int config) {
			configuration = config;
			return 0;
		}

		// As on a real device, the interface exists only once a configuration is set
		public int ClaimInterface(int iface) {
			if (configuration == 0)
				return -1;
			claimed = true;
			return 0;
		}

		public int ReleaseInterface(int iface) {
			claimed = false;
			return 0;
		}

		// Bulk endpoints work only on a claimed interface
		public UsbEndpointReader OpenBulkEndpointReader(ReadEndpoints ep) {
			if (!claimed)
				throw new InvalidOperationException("interface 0 is not claimed");
			return new UsbEndpointReader(process.StandardOutput.BaseStream);
		}

		public UsbEndpointWriter OpenBulkEndpointWriter(WriteEndpoints ep) {
			if (!claimed)
				throw new InvalidOperationException("interface 0 is not claimed");
			return new UsbEndpointWriter(process.StandardInput.BaseStream);
		}

		// Closes the command's stdin and gives it a few seconds to finish before ending it
		public void Close() {
			if (process == null)
				return;
			process.StandardInput.Close();
			if (!process.WaitForExit(5000))
				process.Kill(true);
			process.Dispose();
			process = null;
		}
	}
}
