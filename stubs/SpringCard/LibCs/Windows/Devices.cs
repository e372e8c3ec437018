// Stand-in for SpringCard.LibCs.Windows.USB, HID and Serial (the Windows Plug and Play devices of each kind, from WMI),
// written from their callers.
// Host stand-in: this machine has no Windows Plug and Play manager, so no device is listed (the service calls these
// on Windows only; on Linux it finds the reader through LibUsbDotNet).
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
