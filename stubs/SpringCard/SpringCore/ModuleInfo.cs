// Stand-in for SpringCard.SpringCore.Direct.Library.ModuleInfo: the version of the device library.
using System.Reflection;

namespace SpringCard.SpringCore.Direct
{
	public static partial class Library
	{
		public static partial class ModuleInfo
		{
			public static string FullVersion
			{
				get
				{
					return typeof(ModuleInfo).Assembly.GetName().Version.ToString();
				}
			}
		}
	}
}
