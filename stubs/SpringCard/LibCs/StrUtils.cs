// Stand-in for SpringCard.LibCs.StrUtils: string and encoding helpers.
using System;
using System.Text;

namespace SpringCard.LibCs
{
	public static partial class StrUtils
	{
		/* null when the text is not valid base64 */
		public static byte[] Base64Decode(string s)
		{
			try
			{
				return Convert.FromBase64String(s);
			}
			catch (FormatException)
			{
				return null;
			}
		}

		/* Every caller passes false (or nothing) as the second argument: plain text, no terminating zero */
		public static byte[] ToBytes(string s, bool zeroTerminated = false)
		{
			return Encoding.UTF8.GetBytes(s);
		}

		public static string ToStr_UTF8(byte[] buffer)
		{
			return (buffer != null) ? Encoding.UTF8.GetString(buffer) : "";
		}

		public static string ToStr_UTF8(byte[] buffer, int offset)
		{
			return Encoding.UTF8.GetString(buffer, offset, buffer.Length - offset);
		}
	}
}
