// Stand-in for SpringCard.SpringCore.Direct.Ble (devices reached over Bluetooth Low Energy), written from its callers.
// Host stand-in: this machine has no Bluetooth adapter, so no device is listed.
using System.Collections.Generic;

namespace SpringCard.SpringCore.Direct.Ble
{
	public static partial class BleDirect
	{
		public static List<BleDirectDevice> EnumDevices()
		{
			return new List<BleDirectDevice>();
		}
	}

	public partial class BleDirectDevice
	{
		public string Address;
		public string Status;
		public string VendorID;
		public string ProductID;
		public string PnpId;
		public string Version;
		public string SerialNumber;
		public string Name;
		public string FriendlyName;
	}
}
