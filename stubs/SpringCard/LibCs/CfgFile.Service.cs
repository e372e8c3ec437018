// Stand-in for SpringCard.LibCs.CfgFile: what the service configuration (005 ConfigUnix) calls - typed reads, and
// writes and erasures saved to the file at once.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SpringCard.LibCs
{
	public partial class CfgFile
	{
		/* null when the file is missing and create is false */
		public static CfgFile OpenReadWrite(string fileName, bool create)
		{
			if (!File.Exists(fileName))
			{
				if (!create)
					return null;
				File.WriteAllText(fileName, "");
			}
			return new CfgFile(fileName);
		}

		/* The names of the entries (a copy: the file may be changed while it is browsed) */
		public IEnumerable<string> Read(bool sorted)
		{
			IEnumerable<string> names = Entries.Keys.ToList();
			return sorted ? names.OrderBy(n => n).ToList() : names;
		}

		public string ReadString(string name, string defaultValue)
		{
			string value;
			return Entries.TryGetValue(name, out value) ? value : defaultValue;
		}

		public int ReadInteger(string name, int defaultValue)
		{
			int value;
			return int.TryParse(ReadString(name, null), out value) ? value : defaultValue;
		}

		public bool ReadBoolean(string name, bool defaultValue)
		{
			string value = ReadString(name, null);
			return (value != null) ? value.ReadBoolean() : defaultValue;
		}

		public bool WriteString(string name, string value)
		{
			Entries[name] = value ?? "";
			return Save();
		}

		public bool WriteInteger(string name, int value)
		{
			return WriteString(name, value.ToString());
		}

		public bool WriteBoolean(string name, bool value)
		{
			return WriteString(name, value ? "1" : "0");
		}

		/* An entry that is not there counts as erased */
		public bool Erase(string name)
		{
			if (!Entries.Remove(name))
				return true;
			return Save();
		}

		private bool Save()
		{
			try
			{
				File.WriteAllLines(FileName, Entries.Select(e => e.Key + "=" + e.Value));
				return true;
			}
			catch (IOException)
			{
				return false;
			}
			catch (System.UnauthorizedAccessException)
			{
				return false;
			}
		}
	}
}
