// Stand-in for SpringCard.LibCs.FileUtils: file helpers, written from their callers.
using System;
using System.IO;

namespace SpringCard.LibCs
{
	public static partial class FileUtils
	{
		public static bool IsReadable(string fileName)
		{
			try
			{
				using (File.OpenRead(fileName))
					return true;
			}
			catch (Exception)
			{
				return false;
			}
		}
	}
}
