/*
 * Reports on the background component by running ElnoBex.exe --status and parsing its JSON output.
 * On any failure it returns an instance with default values.
 */
using Newtonsoft.Json;
using System;

namespace CompanionService.Status
{
	public class CompanionServiceBackgroundStatus : Common.JsonableObject
	{
		public bool Running;
		public bool Installed;
		public string Version;

		public static CompanionServiceBackgroundStatus ReadCurrent()
		{
			try
			{
				string response = CompanionServiceUtils.ExecToString("ElnoBex.exe", "--status");
				return JsonConvert.DeserializeObject<CompanionServiceBackgroundStatus>(response);
			}
			catch
			{
				return new CompanionServiceBackgroundStatus();
			}
		}
	}
}
