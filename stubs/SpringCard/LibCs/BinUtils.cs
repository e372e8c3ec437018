// Stand-in for SpringCard.LibCs.BinUtils: byte array helpers.
using System;

namespace SpringCard.LibCs
{
	public static partial class BinUtils
	{
		public static byte[] Concat(byte first, byte[] rest)
		{
			return Concat(new byte[] { first }, rest);
		}

		public static byte[] Concat(byte[] first, byte last)
		{
			return Concat(first, new byte[] { last });
		}

		public static byte[] Concat(byte[] first, byte[] rest)
		{
			byte[] result = new byte[first.Length + rest.Length];
			Array.Copy(first, result, first.Length);
			Array.Copy(rest, 0, result, first.Length, rest.Length);
			return result;
		}
	}
}
