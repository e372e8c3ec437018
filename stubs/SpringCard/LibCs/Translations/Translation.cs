// Stand-in for SpringCard.LibCs.Translations (the translation catalogs behind SpringCard.LibCs.T).
// The service only names the namespace (a using) and calls nothing in it; no catalog ships with this build.
namespace SpringCard.LibCs.Translations
{
	public static partial class Translation
	{
	}
}
