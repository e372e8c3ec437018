// Stand-in for SpringCard.LibCs.RestClient: HTTP(S) requests, written from its callers.
using System;
using System.Net;

namespace SpringCard.LibCs
{
	public partial class RestClient
	{
		public bool DownloadTextFile(string url, string fileName)
		{
			try
			{
				using (WebClient client = new WebClient())
					System.IO.File.WriteAllText(fileName, client.DownloadString(url));
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public bool DownloadBinaryFile(string url, string fileName)
		{
			try
			{
				using (WebClient client = new WebClient())
					client.DownloadFile(url, fileName);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}
	}
}
