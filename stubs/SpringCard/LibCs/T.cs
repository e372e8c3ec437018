// Stand-in for SpringCard.LibCs.T (translation of the messages shown to the user), written from its callers: with no
// catalog for the user's language, a message reads as written.
namespace SpringCard.LibCs
{
	public static partial class T
	{
		public static string _(string text)
		{
			return text;
		}

		public static string _(string format, params object[] args)
		{
			return string.Format(_(format), args);
		}
	}
}
