// Stand-in for SpringCard.LibCs.BinUtils: the members the service library (005) calls.
using System;

namespace SpringCard.LibCs
{
	public static partial class BinUtils
	{
		/* Every caller asks for little-endian */
		public enum Endianness
		{
			LittleEndian,
			Little_Endian = LittleEndian
		}

		/* The buffer padded with zeros to minLength, or cut to maxLength */
		public static byte[] EnsureSize(byte[] buffer, int minLength, int maxLength)
		{
			int length = Math.Min(Math.Max(buffer.Length, minLength), maxLength);
			byte[] result = new byte[length];
			Array.Copy(buffer, result, Math.Min(buffer.Length, length));
			return result;
		}

		public static byte[] FromWord(ushort value, Endianness endianness)
		{
			return new byte[] { (byte)value, (byte)(value >> 8) };
		}

		public static byte[] FromDword(uint value, Endianness endianness)
		{
			return new byte[] { (byte)value, (byte)(value >> 8), (byte)(value >> 16), (byte)(value >> 24) };
		}

		public static byte[] Copy(byte[] buffer, int offset, int length)
		{
			byte[] result = new byte[length];
			Array.Copy(buffer, offset, result, 0, length);
			return result;
		}

		/* The first four bytes, big-endian */
		public static uint ToDword(byte[] buffer)
		{
			return ((uint)buffer[0] << 24) | ((uint)buffer[1] << 16) | ((uint)buffer[2] << 8) | buffer[3];
		}
	}
}
