// Stand-in for SpringCard.LibCs.StrUtils: the members the service library (005) calls.
using System;
using System.Text;

namespace SpringCard.LibCs
{
	public static partial class StrUtils
	{
		public static bool Base64TryDecode(string s, out byte[] data)
		{
			try
			{
				data = Convert.FromBase64String(s);
				return true;
			}
			catch (FormatException)
			{
				data = null;
				return false;
			}
		}

		/* The text held in the bytes (UTF-8), up to the first NUL */
		public static string ToStr(this byte[] buffer)
		{
			if (buffer == null)
				return null;
			string s = Encoding.UTF8.GetString(buffer);
			int end = s.IndexOf('\0');
			return (end >= 0) ? s.Substring(0, end) : s;
		}

		/* "1", "true", "yes" or "on" (any case) */
		public static bool ReadBoolean(this string s)
		{
			if (s == null)
				return false;
			switch (s.Trim().ToLowerInvariant())
			{
				case "1":
				case "true":
				case "yes":
				case "on":
					return true;
				default:
					return false;
			}
		}
	}
}
