// Stand-in for SpringCard.LibCs.Windows.AppUtils: the program's folder, one running instance, and the start with the
// user's session (the Run key of the registry, which Mono emulates).
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace SpringCard.LibCs.Windows
{
	public static partial class AppUtils
	{
		private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

		private static FileStream instanceLock;

		public static string BaseDirectory
		{
			get
			{
				return AppDomain.CurrentDomain.BaseDirectory;
			}
		}

		/*
		 * true when no other process holds the name. The name is a lock on a file of the temporary folder (Mono's named
		 * mutexes are seen by their own process only), held until this process ends.
		 */
		public static bool IsSingleInstance(string name)
		{
			if (instanceLock != null)
				return true;
			FileStream file = new FileStream(Path.Combine(Path.GetTempPath(), name + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
			try
			{
				file.Lock(0, 1);
			}
			catch (IOException)
			{
				file.Dispose();
				return false;
			}
			instanceLock = file;
			return true;
		}

		/* Windows brings the window of the running instance to the front; this desktop offers no way to do so */
		public static void RestorePreviousInstance()
		{
			Logger.Trace("The running instance stays as it is");
		}

		private static RegistryKey OpenRunKey(bool allUsers)
		{
			return (allUsers ? Registry.LocalMachine : Registry.CurrentUser).CreateSubKey(RunKey);
		}

		public static void RegisterForAutoStart(bool allUsers)
		{
			RegisterForAutoStart(null, allUsers);
		}

		/* The entry starts this program, with the arguments */
		public static void RegisterForAutoStart(string args, bool allUsers)
		{
			string command = "\"" + Assembly.GetEntryAssembly().Location + "\"";
			if (!string.IsNullOrEmpty(args))
				command += " " + args;
			using (RegistryKey key = OpenRunKey(allUsers))
				key.SetValue(AppInfo.Name, command);
		}

		public static void UnregisterForAutoStart(bool allUsers)
		{
			using (RegistryKey key = OpenRunKey(allUsers))
				key.DeleteValue(AppInfo.Name, false);
		}

		public static bool IsRegisteredForAutoStart(bool allUsers)
		{
			using (RegistryKey key = OpenRunKey(allUsers))
				return key.GetValue(AppInfo.Name) != null;
		}
	}
}
