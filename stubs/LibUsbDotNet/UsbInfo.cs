// Stand-in for the LibUsbDotNet library (not available): the descriptors of a device on the bus (UsbDevice.cs).
using System.Collections.Generic;
using LibUsbDotNet.Descriptors;

namespace LibUsbDotNet.Info
{
	public class UsbDeviceInfo
	{
		internal UsbDeviceInfo(string serialString, string manufacturerString, string productString)
		{
			SerialString = serialString;
			ManufacturerString = manufacturerString;
			ProductString = productString;
		}

		public string SerialString { get; private set; }
		public string ManufacturerString { get; private set; }
		public string ProductString { get; private set; }
	}

	public class UsbConfigInfo
	{
		internal UsbConfigInfo(params ClassCodeType[] interfaceClasses)
		{
			InterfaceInfoList = new List<UsbInterfaceInfo>();
			foreach (ClassCodeType interfaceClass in interfaceClasses)
				InterfaceInfoList.Add(new UsbInterfaceInfo(interfaceClass));
		}

		public IList<UsbInterfaceInfo> InterfaceInfoList { get; private set; }
	}

	public class UsbInterfaceInfo
	{
		internal UsbInterfaceInfo(ClassCodeType interfaceClass)
		{
			Descriptor = new UsbInterfaceDescriptor(interfaceClass);
		}

		public UsbInterfaceDescriptor Descriptor { get; private set; }
	}
}

namespace LibUsbDotNet.Descriptors
{
	/// <summary>
	/// This stub names only the smart card and vendor-specific classes, while LibUsbDotNet's
	/// ClassCodeType also names the other USB class codes.
	/// </summary>
	public enum ClassCodeType : byte
	{
		SmartCard = 0x0B,
		VendorSpec = 0xFF
	}

	public class UsbInterfaceDescriptor
	{
		internal UsbInterfaceDescriptor(ClassCodeType interfaceClass)
		{
			Class = interfaceClass;
		}

		public ClassCodeType Class { get; private set; }
	}
}
