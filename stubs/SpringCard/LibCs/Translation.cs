// Stand-in for SpringCard.LibCs.Translation: the language of the messages of T._ and the catalogs that translate them.
// No catalog ships with this build: AddCatalog finds none, and the messages read as written.
using System.Globalization;

namespace SpringCard.LibCs
{
	public static partial class Translation
	{
		public static CultureInfo DefaultCulture;
		public static CultureInfo Culture;

		public static bool AddCatalog(string name)
		{
			Logger.Debug("No translation catalog {0} for {1}", name, Culture);
			return false;
		}
	}
}
