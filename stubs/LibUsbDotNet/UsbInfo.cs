// Stand-in for the LibUsbDotNet library (not available).
// Compile-only placeholder (service issue): declarations only, the device issue gives them their
// behaviour.
using System.Collections.Generic;
using LibUsbDotNet.Descriptors;

namespace LibUsbDotNet.Info
{
	public abstract class UsbDeviceInfo
	{
		public abstract string SerialString { get; }
		public abstract string ManufacturerString { get; }
		public abstract string ProductString { get; }
	}

	public abstract class UsbConfigInfo
	{
		public abstract IList<UsbInterfaceInfo> InterfaceInfoList { get; }
	}

	public abstract class UsbInterfaceInfo
	{
		public abstract UsbInterfaceDescriptor Descriptor { get; }
	}
}

namespace LibUsbDotNet.Descriptors
{
	public enum ClassCodeType : byte
	{
		PerInterface = 0x00,
		Comm = 0x02,
		Hid = 0x03,
		SmartCard = 0x0B,
		VendorSpec = 0xFF
	}

	public abstract class UsbInterfaceDescriptor
	{
		public abstract ClassCodeType Class { get; }
	}
}
