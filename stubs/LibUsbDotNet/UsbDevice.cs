// Stand-in for the LibUsbDotNet library (not available): the USB bus of this machine as libusb shows it. The device
// on it is the simulated reader (stubs/SpringCard/Simulator), there unless the simulator's "unplugged" file exists.
using System.Collections.Generic;
using LibUsbDotNet.Descriptors;
using LibUsbDotNet.Info;
using LibUsbDotNet.Main;
using SpringCard.SpringCore.Direct.Simulator;

namespace LibUsbDotNet
{
	public class UsbDevice
	{
		/// <summary>
		/// The USB devices present on the bus.
		/// </summary>
		public static UsbRegDeviceList AllDevices
		{
			get
			{
				UsbRegDeviceList result = new UsbRegDeviceList();
				if (SimulatedReader.Present)
					result.Add(SimulatedReader.Read(state => new UsbRegistry(state.UsbVendorId, state.UsbProductId, state.UsbRevision, state.SerialNumber, state.VendorName, state.ProductName)));
				return result;
			}
		}

		/* The simulated reader shows its CCID (PC/SC) interface and its vendor interface (direct exchanges) */
		internal UsbDevice(UsbRegistry registry)
		{
			Info = new UsbDeviceInfo(registry.SerialString, registry.ManufacturerString, registry.ProductString);
			Configs = new List<UsbConfigInfo> { new UsbConfigInfo(ClassCodeType.SmartCard, ClassCodeType.VendorSpec) };
		}

		public UsbDeviceInfo Info { get; private set; }
		public IList<UsbConfigInfo> Configs { get; private set; }

		public bool Close()
		{
			return true;
		}
	}
}
