// Stand-in for SpringCard.LibCs.Windows.Uac: the elevation the tray (007) asks for.
using System;

namespace SpringCard.LibCs.Windows
{
	public partial class Uac
	{
		/*
		 * true: this process has the rights, go on. Otherwise an elevated copy is started with the arguments (see
		 * RunElevated(args, out elevated)); once it is started this process ends when exitWhenStarted, as the copy does
		 * its work. wait: Windows waits for the copy to end; the copy is not tracked here.
		 */
		public static bool RunElevated(string[] args, bool wait, bool exitWhenStarted)
		{
			bool elevated;
			if (RunElevated(args, out elevated))
				return true;
			if (elevated && exitWhenStarted)
				Environment.Exit(0);
			return false;
		}
	}
}
