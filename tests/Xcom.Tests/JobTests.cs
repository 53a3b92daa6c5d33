/*
 * Runs Xcom end to end with a shell command playing the calculator; each test's fresh folder is
 * both programs' working directory, so files there feed the transfer and show its result.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Xcom.Tests
{
	// One test a job, through the program's Main
	public class JobTests
	{
		[Fact]
		public void SendMovesFileToCalculator() {
			string dir = XcomRun.NewFolder();
			// 1300 bytes is more than one 1K block, so the transfer spans several blocks.
			byte[] file = Enumerable.Range(0, 1300).Select(i => (byte)(i * 7 + i / 256)).ToArray();
			File.WriteAllBytes(Path.Combine(dir, "FILE"), file);
			int code = XcomRun.Run(dir, "rx -c OUT", out string console, "sx", "FILE");
			Assert.True(code == 0, console);
			byte[] received = File.ReadAllBytes(Path.Combine(dir, "OUT"));
			// rx can pad the last block past the file's end, so only the file's length is
			// compared.
			Assert.Equal(file, received.Take(file.Length).ToArray());
		}

		[Fact]
		public void ReceiveSavesObjectTrimmedToItsSize() {
			string dir = XcomRun.NewFolder();
			byte[] obj = XcomRun.StringObject(1100);
			File.WriteAllBytes(Path.Combine(dir, "IN"), obj);
			int code = XcomRun.Run(dir, "sx -k IN", out string console, "rx", "SAVED");
			Assert.True(code == 0, console);
			// Exact equality: the saved file must be the 1113-byte object (13 + 1100), without
			// block padding.
			Assert.Equal(obj, File.ReadAllBytes(Path.Combine(dir, "SAVED")));
		}

		[Fact]
		public void NoArgumentsPrintsUsage() {
			int code = XcomRun.Run(XcomRun.NewFolder(), null, out string console);
			Assert.Equal(255, code);
			Assert.Contains("Usage: Xcom [option] <filename>", console);
		}
	}
}
