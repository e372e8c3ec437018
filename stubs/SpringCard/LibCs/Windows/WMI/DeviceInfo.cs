// Stand-in for SpringCard.LibCs.Windows.WMI.DeviceInfo (a Windows Plug and Play device as WMI describes it), written
// from its callers.
namespace SpringCard.LibCs.Windows.WMI
{
	public partial class DeviceInfo
	{
		public ushort wVendorID;
		public ushort wProductID;
		public string VendorID;
		public string ProductID;
		public string VersionID;
		public string Version;
		public string HardwareID;
		public string PnpDeviceID;
		public string ParentPnpDeviceId;
		public string DeviceID;
		public string Status;
		public string SerialNumber;
		public string Name;
		public string FriendlyName;
		public string Service;
		public string Type;
		public string HidInstance;
	}
}
