// Stand-in for SpringCard.LibCs.Windows.USB, HID and Serial (the Windows Plug and Play devices of each kind, from WMI),
// written from their callers.
// Compile-only placeholder (service issue): no Windows Plug and Play device is listed; the service calls these on
// Windows only.
using System.Collections.Generic;
using SpringCard.LibCs.Windows.WMI;

namespace SpringCard.LibCs.Windows
{
	public static partial class USB
	{
		public static List<DeviceInfo> EnumDevices()
		{
			return new List<DeviceInfo>();
		}
	}

	public static partial class HID
	{
		public static List<DeviceInfo> EnumDevices()
		{
			return new List<DeviceInfo>();
		}
	}

	public static partial class Serial
	{
		public static List<DeviceInfo> EnumDevices()
		{
			return new List<DeviceInfo>();
		}
	}
}
