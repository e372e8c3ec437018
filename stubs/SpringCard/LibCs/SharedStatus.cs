// Stand-in for SpringCard.LibCs.SharedStatus: a status slot shared by the processes of this machine (a JSON file in
// the temporary folder), holding the identity of the last process that published; it counts as gone once that
// process has exited.
using System;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json.Linq;

namespace SpringCard.LibCs
{
	public static partial class SharedStatus
	{
		internal static string FileName
		{
			get
			{
				return Path.Combine(Path.GetTempPath(), "companion-shared-status.json");
			}
		}

		public static void Publish(string json)
		{
			File.WriteAllText(FileName, json);
		}

		/* The published status, or null when nothing is published or its publisher has exited */
		internal static JObject Load()
		{
			JObject status;
			try
			{
				status = JObject.Parse(File.ReadAllText(FileName));
			}
			catch (Exception)
			{
				return null;
			}
			int pid;
			if (!int.TryParse((string)status["ProcessId"], out pid))
				return null;
			try
			{
				if (Process.GetProcessById(pid).HasExited)
					return null;
			}
			catch (ArgumentException)
			{
				return null;
			}
			return status;
		}

		public static bool AnotherInstanceRunning()
		{
			JObject status = Load();
			return (status != null) && ((string)status["ProcessId"] != Process.GetCurrentProcess().Id.ToString());
		}

		private static string Field(string name)
		{
			JObject status = Load();
			return (status != null) ? (string)status[name] : null;
		}

		public static string GetRestUri() { return Field("RestUri"); }
		public static string GetWebSocketUri() { return Field("WebSocketUri"); }
		public static string GetProcessBinary() { return Field("ProcessBinary"); }
		public static string GetProcessUser() { return Field("ProcessUser"); }
	}
}
