using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace Xcom.Tests
{
	// Starts the built Xcom as a user would, with HP49_STANDIN playing the calculator
	static class XcomRun
	{
		// The tests' folders go when the test run ends
		static readonly string root = Path.Combine(Path.GetTempPath(), "xcom-tests-" + Guid.NewGuid().ToString("N"));

		static XcomRun() {
			AppDomain.CurrentDomain.ProcessExit += (sender, e) => Directory.Delete(root, true);
		}

		public static string NewFolder() {
			string dir = Path.Combine(root, Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		// Runs Xcom in dir, which is also the command's working directory; gives the exit code and the console
		public static int Run(string dir, string standin, out string console, params string[] args) {
			ProcessStartInfo psi = new ProcessStartInfo("dotnet");
			psi.ArgumentList.Add(typeof(XModem).Assembly.Location);
			foreach (string arg in args)
				psi.ArgumentList.Add(arg);
			psi.WorkingDirectory = dir;
			psi.UseShellExecute = false;
			psi.RedirectStandardOutput = true;
			psi.RedirectStandardError = true;
			if (standin != null)
				psi.Environment["HP49_STANDIN"] = standin;
			else
				psi.Environment.Remove("HP49_STANDIN");
			using (Process xcom = Process.Start(psi)) {
				Task<string> stdout = xcom.StandardOutput.ReadToEndAsync();
				Task<string> stderr = xcom.StandardError.ReadToEndAsync();
				if (!xcom.WaitForExit(120000)) {
					xcom.Kill(true);
					throw new TimeoutException("Xcom did not finish");
				}
				console = stdout.Result + stderr.Result;
				return xcom.ExitCode;
			}
		}

		// An HP49 string object: "HPHP49-" and a letter, prologue 0x02A2C, size field, characters
		public static byte[] StringObject(int chars) {
			int size = 5 + 2 * chars;
			byte[] obj = new byte[13 + chars];
			Array.Copy(new byte[] { 0x48, 0x50, 0x48, 0x50, 0x34, 0x39, 0x2D, 0x43, 0x2C, 0x2A }, obj, 10);
			// Nibbles low first: the prologue's last one (0) fills the low half of byte 10
			obj[10] = (byte)((size & 0xF) << 4);
			obj[11] = (byte)((size >> 4) & 0xFF);
			obj[12] = (byte)((size >> 12) & 0xFF);
			for (int i = 0; i < chars; i++)
				obj[13 + i] = (byte)('A' + i % 26);
			return obj;
		}
	}
}
