// Stand-in for SpringCard.LibCs.AppInfo: the comparison of versions the tray's updater (007) makes.
using System;

namespace SpringCard.LibCs
{
	public static partial class AppInfo
	{
		/* Ordered: the values after Identical say the other version is newer */
		public enum VersionDelta
		{
			Older = -1,
			Identical = 0,
			Equal = Identical,
			Newer = 1
		}

		/* How the other version ("a.b.c.d") stands against the current one */
		public static VersionDelta CompareVersions(string current, string other)
		{
			int c = new Version(other).CompareTo(new Version(current));
			if (c > 0)
				return VersionDelta.Newer;
			if (c < 0)
				return VersionDelta.Older;
			return VersionDelta.Identical;
		}
	}
}
