// Stand-in for SpringCard.LibCs.AppInfo: what the service (005 /service/versions) calls - the modules found in the
// program's folder and its subfolders.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace SpringCard.LibCs
{
	public static partial class AppInfo
	{
		public partial class AssemblyInfo
		{
			/* Relative to the program's folder */
			public string FileName;
		}

		/* The .NET modules (name and version of the assembly), or the other executable files (name and file version) */
		private static IEnumerable<AssemblyInfo> GetFilesInfo(AssemblyInfoSelect select)
		{
			string folder = AppDomain.CurrentDomain.BaseDirectory;
			List<AssemblyInfo> result = new List<AssemblyInfo>();
			foreach (string file in Directory.GetFiles(folder, "*.*", SearchOption.AllDirectories))
			{
				string extension = Path.GetExtension(file).ToLowerInvariant();
				if ((extension != ".dll") && (extension != ".exe") && (extension != ".so"))
					continue;
				AssemblyName assembly = null;
				try
				{
					assembly = AssemblyName.GetAssemblyName(file);
				}
				catch (BadImageFormatException)
				{
				}
				string fileName = file.Substring(folder.Length).TrimStart(Path.DirectorySeparatorChar);
				if (select == AssemblyInfoSelect.DotNetModulesInCurrentDirectoryAndSubdirectories)
				{
					if (assembly != null)
						result.Add(new AssemblyInfo { Name = assembly.Name, Version = assembly.Version.ToString(), FileName = fileName });
				}
				else if (assembly == null)
				{
					result.Add(new AssemblyInfo { Name = Path.GetFileNameWithoutExtension(file), Version = FileVersionInfo.GetVersionInfo(file).FileVersion, FileName = fileName });
				}
			}
			return result;
		}
	}
}
