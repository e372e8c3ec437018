// Stand-in for SpringCard.PCSC.SCARD: finding a PC/SC reader by its name among those ListReaders gives.
using System.Linq;
using System.Text.RegularExpressions;

namespace SpringCard.PCSC
{
	public static partial class SCARD
	{
		/* The first reader whose name matches the pattern ('*' any text, '?' one character, any case); null if none */
		public static string ReaderLike(string pattern)
		{
			Regex regex = new Regex("^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase);
			return ListReaders().FirstOrDefault(name => regex.IsMatch(name));
		}

		public static bool ReaderExists(string readerName)
		{
			return ListReaders().Contains(readerName);
		}
	}
}
