// Stand-in for SpringCard.LibCs.AppInfo: the running program's name, versions and copyright, read from its assembly attributes.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace SpringCard.LibCs
{
	public static partial class AppInfo
	{
		public enum AssemblyInfoSelect
		{
			All,
			DotNetModulesInCurrentDirectoryAndSubdirectories,
			OtherFilesInCurrentDirectoryAndSubdirectories
		}

		public partial class AssemblyInfo
		{
			public string Name;
			public string Version;
		}

		private static Assembly Program
		{
			get
			{
				return Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
			}
		}

		public static string Name
		{
			get
			{
				return Program.GetName().Name;
			}
		}

		public static string Version
		{
			get
			{
				Version v = Program.GetName().Version;
				return string.Format("{0}.{1}", v.Major, v.Minor);
			}
		}

		public static string FullVersion
		{
			get
			{
				return Program.GetName().Version.ToString();
			}
		}

		public static string Copyright
		{
			get
			{
				AssemblyCopyrightAttribute a = Program.GetCustomAttribute<AssemblyCopyrightAttribute>();
				return (a != null) ? a.Copyright : "";
			}
		}

		public static IEnumerable<AssemblyInfo> GetAssembliesInfo(AssemblyInfoSelect select)
		{
			if (select != AssemblyInfoSelect.All)
				return GetFilesInfo(select);
			List<AssemblyInfo> result = new List<AssemblyInfo>();
			foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
			{
				AssemblyName n = a.GetName();
				result.Add(new AssemblyInfo { Name = n.Name, Version = n.Version.ToString() });
			}
			result.Sort((x, y) => string.CompareOrdinal(x.Name, y.Name));
			return result;
		}
	}
}
