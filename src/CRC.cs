using System;

namespace Xcom
{
	class CRC
	{
		// HP CRC, nibble by nibble: entry n is n * 0x1081
		static readonly ushort[] hpTable = new ushort[16] {
			0x0000, 0x1081, 0x2102, 0x3183, 0x4204, 0x5285, 0x6306, 0x7387,
			0x8408, 0x9489, 0xA50A, 0xB58B, 0xC60C, 0xD68D, 0xE70E, 0xF78F
		};

		// XModem CRC-16: polynomial 0x1021, initial 0, high bit first
		public static ushort CRC16_ccitt(byte[] buf, int index, int len) {
			int crc = 0;
			for (int i = 0; i < len; i++) {
				crc ^= buf[index + i] << 8;
				for (int bit = 0; bit < 8; bit++) {
					if ((crc & 0x8000) != 0)
						crc = (crc << 1) ^ 0x1021;
					else
						crc <<= 1;
				}
			}
			return (ushort)crc;
		}

		// HP49 CRC: reflected polynomial 0x8408, initial 0, low nibble first
		public static ushort CRCHP_ccitt(byte[] buf, int index, int len) {
			int crc = 0;
			for (int i = 0; i < len; i++) {
				byte b = buf[index + i];
				crc = (crc >> 4) ^ hpTable[(crc ^ b) & 0x0F];
				crc = (crc >> 4) ^ hpTable[(crc ^ (b >> 4)) & 0x0F];
			}
			return (ushort)crc;
		}
	}
}
