// Stand-in for SpringCard.LibCs.Windows.SysInfo (a description of the computer and of the running program), written
// from its callers.
using System;
using System.Collections.Generic;

namespace SpringCard.LibCs.Windows
{
	public static partial class SysInfo
	{
		/* Name -> value (strings, numbers and booleans) */
		public static Dictionary<string, object> GetObjects()
		{
			return new Dictionary<string, object>
			{
				{ "OSPlatform", SystemInfo.GetRuntimeSystem().ToString() },
				{ "OSVersion", Environment.OSVersion.VersionString },
				{ "Is64BitOperatingSystem", Environment.Is64BitOperatingSystem },
				{ "Is64BitProcess", Environment.Is64BitProcess },
				{ "MachineName", Environment.MachineName },
				{ "UserDomainName", Environment.UserDomainName },
				{ "UserName", Environment.UserName },
				{ "ProcessorCount", Environment.ProcessorCount },
				{ "RuntimeVersion", Environment.Version.ToString() },
				{ "Runtime", (Type.GetType("Mono.Runtime") != null) ? "Mono" : ".NET Framework" },
				{ "CurrentDirectory", Environment.CurrentDirectory },
				{ "ApplicationDirectory", AppDomain.CurrentDomain.BaseDirectory }
			};
		}
	}
}
