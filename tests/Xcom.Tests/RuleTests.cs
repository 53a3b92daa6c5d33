using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Xcom.Tests
{
	// The rules, branches and error paths that sx and rx rest on
	public class RuleTests
	{
		[Fact]
		public void CrcCheckValues() {
			byte[] check = Encoding.ASCII.GetBytes("123456789");
			Assert.Equal(0x31C3, CRC.CRC16_ccitt(check, 0, check.Length));
			Assert.Equal(0x2189, CRC.CRCHP_ccitt(check, 0, check.Length));
		}

		[Fact]
		public void SendFollowsTheModeTheCalculatorPicks() {
			byte[] file = Enumerable.Range(0, 100).Select(i => (byte)(255 - i)).ToArray();

			// NAK: checksum mode
			string dir = XcomRun.NewFolder();
			File.WriteAllBytes(Path.Combine(dir, "FILE"), file);
			int code = XcomRun.Run(dir, "rx OUT", out string console, "sx", "FILE");
			Assert.True(code == 0, console);
			Assert.Equal(file, File.ReadAllBytes(Path.Combine(dir, "OUT")).Take(file.Length).ToArray());

			// 'D': one 1K frame with the HP CRC, high byte first
			dir = XcomRun.NewFolder();
			File.WriteAllBytes(Path.Combine(dir, "FILE"), file);
			code = XcomRun.Run(dir, @"printf D; head -c 1029 > frame; printf '\006'; head -c 1 > eot; printf '\006'",
				out console, "sx", "FILE");
			Assert.True(code == 0, console);
			byte[] expected = new byte[1029];
			expected[0] = 0x02;
			expected[1] = 0x01;
			expected[2] = 0xFE;
			Array.Copy(file, 0, expected, 3, file.Length);
			expected[3 + file.Length] = 0x1A;
			ushort crc = CRC.CRCHP_ccitt(expected, 3, 1024);
			expected[1027] = (byte)(crc >> 8);
			expected[1028] = (byte)crc;
			Assert.Equal(expected, File.ReadAllBytes(Path.Combine(dir, "frame")));
			Assert.Equal(new byte[] { 0x04 }, File.ReadAllBytes(Path.Combine(dir, "eot")));

			// CAN CAN: the calculator cancels
			dir = XcomRun.NewFolder();
			File.WriteAllBytes(Path.Combine(dir, "FILE"), file);
			code = XcomRun.Run(dir, @"printf '\030\030'; sleep 1", out console, "sx", "FILE");
			Assert.Equal(255, code);
			Assert.Contains("Remote cancelled transfer", console);
		}

		[Fact]
		public void HeaderDecidesHowReceivedDataIsTrimmed() {
			// A valid string object with block padding is cut to 13 bytes and its characters
			byte[] obj = XcomRun.StringObject(50);
			byte[] padded = new byte[128];
			Array.Copy(obj, padded, obj.Length);
			HP hp = new HP(padded);
			Assert.True(hp.checkHeader());
			Assert.Equal(obj, hp.getAdjBuffer());

			// A wrong tag, or a prologue not in the list, keeps the full length
			byte[] wrongTag = (byte[])padded.Clone();
			wrongTag[4] = 0x38;
			hp = new HP(wrongTag);
			Assert.False(hp.checkHeader());
			Assert.Equal(128, hp.getAdjBuffer().Length);
			byte[] wrongPrologue = (byte[])padded.Clone();
			wrongPrologue[9] = 0x2F;
			hp = new HP(wrongPrologue);
			Assert.False(hp.checkHeader());
			Assert.Equal(128, hp.getAdjBuffer().Length);

			// A size field larger than the buffer keeps the full length
			byte[] cut = XcomRun.StringObject(200).Take(128).ToArray();
			hp = new HP(cut);
			Assert.True(hp.checkHeader());
			Assert.Equal(cut, hp.getAdjBuffer());
		}

		[Fact]
		public void SendOfMissingFileIsAnError() {
			int code = XcomRun.Run(XcomRun.NewFolder(), null, out string console, "sx", "MISSING");
			Assert.Equal(255, code);
			Assert.Contains("Error !!!", console);
		}
	}
}
