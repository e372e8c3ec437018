// Stand-in for SpringCard.LibCs.CfgFile: a configuration file of "name=value" lines ('#' and ';' start comments).
using System;
using System.Collections.Generic;
using System.IO;

namespace SpringCard.LibCs
{
	public partial class CfgFile
	{
		internal readonly string FileName;
		internal readonly Dictionary<string, string> Entries = new Dictionary<string, string>();

		private CfgFile(string fileName)
		{
			FileName = fileName;
			if (!File.Exists(fileName))
				return;
			foreach (string line in File.ReadAllLines(fileName))
			{
				string l = line.Trim();
				if ((l.Length == 0) || l.StartsWith("#") || l.StartsWith(";"))
					continue;
				int eq = l.IndexOf('=');
				if (eq > 0)
					Entries[l.Substring(0, eq).Trim()] = l.Substring(eq + 1).Trim();
			}
		}

		/* A missing file gives an empty configuration, so that every read returns its default */
		public static CfgFile OpenReadOnly(string fileName)
		{
			return new CfgFile(fileName);
		}
	}
}
