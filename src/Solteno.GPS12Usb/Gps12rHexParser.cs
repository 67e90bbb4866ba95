using System;
using System.IO;

namespace Solteno.GPS12Usb
{
	/// <summary>
	/// Intel HEX firmware image parser: the unit's upper flash half 0x8000-0xFFFF
	/// </summary>
	internal class Gps12rHexParser
	{
		private const int ADDR_IMAGE = 0x8000;
		private const int ADDR_CONST_BASE = 0x7FDF;

		public GPS12_LDRERRS LastError = GPS12_LDRERRS.NOFILE;
		public byte[] EEPROM = new byte[0x8000];
		public GPS12_HEXTYPE Type;
		public ushort Version;
		public byte Languages;

		public bool Parse(string path)
		{
			Utils.ByteArrayFill(EEPROM, 0xFF);

			if (!File.Exists(path))
				LastError = GPS12_LDRERRS.NOFILE;
			else
				LastError = ParseLines(File.ReadAllLines(path)) ? GPS12_LDRERRS.OK : GPS12_LDRERRS.BADFILE;

			// Constants block: app status (2), reserved, version major, minor, type, languages count
			Version = (ushort)(EEPROM[ADDR_CONST_BASE + 3] | (EEPROM[ADDR_CONST_BASE + 4] << 8));
			Type = (GPS12_HEXTYPE)EEPROM[ADDR_CONST_BASE + 5];
			Languages = EEPROM[ADDR_CONST_BASE + 6];

			return GPS12_LDRERRS.OK == LastError;
		}

		private bool ParseLines(string[] lines)
		{
			int baseAddress = 0;

			foreach (string line in lines)
			{
				string rec = line.Trim();
				if (0 == rec.Length)
					continue;
				if (rec[0] != ':' || rec.Length < 11 || 0 == (rec.Length & 1))
					return false;

				byte[] bytes = new byte[(rec.Length - 1) / 2];
				byte sum = 0;
				for (int i = 0; i < bytes.Length; i++)
				{
					if (!Uri.IsHexDigit(rec[1 + 2 * i]) || !Uri.IsHexDigit(rec[2 + 2 * i]))
						return false;
					bytes[i] = Convert.ToByte(rec.Substring(1 + 2 * i, 2), 16);
					sum += bytes[i];
				}

				int length = bytes[0];
				int offset = (bytes[1] << 8) | bytes[2];
				if (bytes.Length != length + 5 || 0 != sum)
					return false;

				switch (bytes[3])
				{
				case 0x00:
					int address = baseAddress + offset;
					if (address < ADDR_IMAGE || address + length > ADDR_IMAGE + EEPROM.Length)
						return false;
					Array.Copy(bytes, 4, EEPROM, address - ADDR_IMAGE, length);
					break;
				case 0x01: return true;
				case 0x02:
				case 0x04:
					if (2 != length)
						return false;
					baseAddress = ((bytes[4] << 8) | bytes[5]) << (0x02 == bytes[3] ? 4 : 16);
					break;
				}
			}

			return true;
		}
	}
}
