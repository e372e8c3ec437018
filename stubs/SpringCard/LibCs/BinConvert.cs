// Stand-in for SpringCard.LibCs.BinConvert: conversions between bytes and hexadecimal text.
using System;
using System.Globalization;
using System.Text;

namespace SpringCard.LibCs
{
	public static partial class BinConvert
	{
		/* Spaces, colons and dashes between the digits are ignored */
		private static string CleanHex(string s)
		{
			StringBuilder sb = new StringBuilder();
			foreach (char c in s)
				if ((c != ' ') && (c != ':') && (c != '-') && (c != '\t'))
					sb.Append(c);
			return sb.ToString();
		}

		public static bool IsHex(string s)
		{
			if (s == null)
				return false;
			s = CleanHex(s);
			if ((s.Length == 0) || ((s.Length % 2) != 0))
				return false;
			foreach (char c in s)
				if (!Uri.IsHexDigit(c))
					return false;
			return true;
		}

		/* An odd number of digits is rejected as a non-hex pair is (FormatException) */
		public static byte[] HexToBytes(string s)
		{
			s = CleanHex(s);
			if ((s.Length % 2) != 0)
				throw new FormatException("Odd number of hex digits");
			byte[] result = new byte[s.Length / 2];
			for (int i = 0; i < result.Length; i++)
				result[i] = byte.Parse(s.Substring(2 * i, 2), NumberStyles.HexNumber);
			return result;
		}

		public static bool TryHexToBytes(string s, ref byte[] result, int minLength, int maxLength)
		{
			if (!IsHex(s))
				return false;
			byte[] b = HexToBytes(s);
			if ((b.Length < minLength) || (b.Length > maxLength))
				return false;
			result = b;
			return true;
		}

		public static bool TryHexToBytes(string s, out byte[] result)
		{
			result = IsHex(s) ? HexToBytes(s) : null;
			return result != null;
		}

		public static byte HexToByte(string s)
		{
			return byte.Parse(CleanHex(s), NumberStyles.HexNumber);
		}

		public static int ParseHexInt32(string s)
		{
			s = CleanHex(s);
			if (s.StartsWith("0x") || s.StartsWith("0X"))
				s = s.Substring(2);
			return int.Parse(s, NumberStyles.HexNumber);
		}

		public static string ToHex(byte b)
		{
			return b.ToString("X02");
		}

		public static string ToHex(byte[] buffer)
		{
			if (buffer == null)
				return "";
			StringBuilder sb = new StringBuilder();
			foreach (byte b in buffer)
				sb.Append(b.ToString("X02"));
			return sb.ToString();
		}

		public static string ToHex(byte[] buffer, int offset, int length)
		{
			byte[] part = new byte[length];
			Array.Copy(buffer, offset, part, 0, length);
			return ToHex(part);
		}

		public static string tohex(byte[] buffer)
		{
			return ToHex(buffer).ToLowerInvariant();
		}
	}
}
