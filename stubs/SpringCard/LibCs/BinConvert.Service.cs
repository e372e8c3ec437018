// Stand-in for SpringCard.LibCs.BinConvert: the members the service library (005) calls.
using System.Globalization;

namespace SpringCard.LibCs
{
	public static partial class BinConvert
	{
		public static ushort HexToWord(string s)
		{
			return ushort.Parse(CleanHex(s), NumberStyles.HexNumber);
		}

		public static string ToHex(ushort w)
		{
			return w.ToString("X04");
		}
	}
}
