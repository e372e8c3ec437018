// Stand-in for the LibUsbDotNet library (not available).
// Compile-only placeholder (service issue): the bus lists no device; the USB bus leading to the
// simulated reader comes with the device issue.
using System.Collections.Generic;
using LibUsbDotNet.Info;
using LibUsbDotNet.Main;

namespace LibUsbDotNet
{
	public abstract class UsbDevice
	{
		/// <summary>
		/// The USB devices present on the bus.
		/// </summary>
		public static UsbRegDeviceList AllDevices
		{
			get { return new UsbRegDeviceList(); }
		}

		public abstract UsbDeviceInfo Info { get; }
		public abstract IList<UsbConfigInfo> Configs { get; }
		public abstract bool Close();
	}
}
