// Stand-in for SpringCard.LibCs.Windows.Uac (User Account Control: administrator rights and elevation), written from
// its callers.
using System;
using System.Diagnostics;
using System.Reflection;
using System.Security.Principal;

namespace SpringCard.LibCs.Windows
{
	public partial class Uac
	{
		/* Administrator on Windows, root elsewhere */
		public bool IsRunAsAdmin()
		{
			return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
		}

		/*
		 * true: this process has the rights, go on. false: stop here; elevated tells whether an elevated copy of the
		 * program was started with the arguments (Windows asks the user), or the elevation failed.
		 */
		public static bool RunElevated(string[] args, out bool elevated)
		{
			elevated = false;
			if (new Uac().IsRunAsAdmin())
				return true;
			if (SystemInfo.GetRuntimeSystem() != SystemInfo.RuntimeSystem.Windows)
				return false;
			try
			{
				Process.Start(new ProcessStartInfo(Assembly.GetEntryAssembly().Location, string.Join(" ", args)) { UseShellExecute = true, Verb = "runas" });
				elevated = true;
			}
			catch (Exception)
			{
				// The user refused
			}
			return false;
		}
	}
}
