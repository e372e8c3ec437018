// Stand-in for SpringCard.LibCs.SystemInfo: the operating system the program runs on.
using System;
using System.IO;

namespace SpringCard.LibCs
{
	public static partial class SystemInfo
	{
		public enum RuntimeSystem
		{
			Unknown,
			Windows,
			Linux,
			MacOs,
			WIN = Windows
		}

		public static RuntimeSystem GetRuntimeSystem()
		{
			switch (Environment.OSVersion.Platform)
			{
				case PlatformID.Win32NT:
				case PlatformID.Win32Windows:
				case PlatformID.Win32S:
				case PlatformID.WinCE:
					return RuntimeSystem.Windows;
				case PlatformID.MacOSX:
					return RuntimeSystem.MacOs;
				case PlatformID.Unix:
					// Mono reports macOS as Unix too
					return Directory.Exists("/System/Library/CoreServices") ? RuntimeSystem.MacOs : RuntimeSystem.Linux;
				default:
					return RuntimeSystem.Unknown;
			}
		}
	}
}
