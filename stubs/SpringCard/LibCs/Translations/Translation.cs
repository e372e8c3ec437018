// Stand-in for SpringCard.LibCs.Translations (the translation catalogs behind SpringCard.LibCs.T).
// Compile-only placeholder (service issue): the service only names the namespace; the tray's issue gives the catalogs.
namespace SpringCard.LibCs.Translations
{
	public static partial class Translation
	{
	}
}
