// Stand-in for SpringCard.LibCs.SharedStatus: what the service status (005 CompanionServiceStatus) calls.
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json.Linq;

namespace SpringCard.LibCs
{
	public static partial class SharedStatus
	{
		/* The published status, or null when nothing is published or its publisher has exited */
		public static string Read()
		{
			JObject status = Load();
			return (status != null) ? status.ToString() : null;
		}

		/* Withdraws the status this process published */
		public static void Cleanup()
		{
			JObject status = Load();
			if ((status != null) && ((string)status["ProcessId"] == Process.GetCurrentProcess().Id.ToString()))
				File.Delete(FileName);
		}
	}
}
