// Stand-in for LibUsbDotNet's bulk endpoints, over the pipes of the HP49G+ stand-in command.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace LibUsbDotNet.Usb.Main
{
	public enum ReadEndpoints
	{
		Ep01 = 0x81
	}

	public enum WriteEndpoints
	{
		Ep03 = 0x03
	}

	public class UsbEndpointReader : IDisposable
	{
		readonly Stream input;
		readonly Queue<byte> received = new Queue<byte>();
		bool ended = false;

		public bool DataReceivedEnabled = false;

		// A background thread keeps what the command sends, so no byte is lost between reads
		public UsbEndpointReader(Stream input) {
			this.input = input;
			Thread pump = new Thread(Pump);
			pump.IsBackground = true;
			pump.Start();
		}

		void Pump() {
			byte[] chunk = new byte[4096];
			int n;
			do {
				try {
					n = input.Read(chunk, 0, chunk.Length);
				} catch (Exception) {
					n = 0;
				}
				lock (received) {
					for (int i = 0; i < n; i++)
						received.Enqueue(chunk[i]);
					if (n == 0)
						ended = true;
					Monitor.PulseAll(received);
				}
			} while (n > 0);
		}

		// Waits at most timeout ms; 0 on a time-out or once the command has exited
		public int Read(byte[] buffer, int offset, int count, int timeout) {
			DateTime until = DateTime.UtcNow.AddMilliseconds(timeout);
			lock (received) {
				while (received.Count == 0 && !ended) {
					int left = (int)(until - DateTime.UtcNow).TotalMilliseconds;
					if (left <= 0)
						return 0;
					Monitor.Wait(received, left);
				}
				int n = Math.Min(count, received.Count);
				for (int i = 0; i < n; i++)
					buffer[offset + i] = received.Dequeue();
				return n;
			}
		}

		// The device owns the pipe and closes it
		public void Dispose() {
		}
	}

	public class UsbEndpointWriter : IDisposable
	{
		readonly Stream output;

		public UsbEndpointWriter(Stream output) {
			this.output = output;
		}

		public int Write(byte[] buffer, int offset, int count, int timeout) {
			output.Write(buffer, offset, count);
			output.Flush();
			return count;
		}

		// The device owns the pipe and closes it
		public void Dispose() {
		}
	}
}
