// Stand-in for the LibUsbDotNet library (not available): a device seen on the bus (UsbDevice.AllDevices).
using System.Collections.Generic;
using SpringCard.SpringCore.Direct;
using SpringCard.SpringCore.Direct.Simulator;

namespace LibUsbDotNet.Main
{
	/// <summary>
	/// A device seen on the bus, before it is opened.
	/// </summary>
	public class UsbRegistry
	{
		internal readonly string SerialString;
		internal readonly string ManufacturerString;
		internal readonly string ProductString;

		internal UsbRegistry(int vid, int pid, int rev, string serialString, string manufacturerString, string productString)
		{
			Vid = vid;
			Pid = pid;
			Rev = rev;
			SerialString = serialString;
			ManufacturerString = manufacturerString;
			ProductString = productString;
		}

		public int Vid { get; private set; }
		public int Pid { get; private set; }
		/* bcdDevice in decimal: 102 is version 1.02 */
		public int Rev { get; private set; }

		/* The path of the vendor interface, as the direct device classes take it */
		public string SymbolicName
		{
			get { return DirectDevice.UsbPathPrefix + SerialString; }
		}

		public string DevicePath
		{
			get { return SymbolicName; }
		}

		public string Name
		{
			get { return ProductString; }
		}

		/* Fails once the device has left the bus */
		public bool Open(out UsbDevice usbDevice)
		{
			usbDevice = SimulatedReader.Present ? new UsbDevice(this) : null;
			return usbDevice != null;
		}

		/* The same device gives the same hash from one enumeration to the next */
		public override int GetHashCode()
		{
			return DevicePath.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			UsbRegistry other = obj as UsbRegistry;
			return (other != null) && (other.DevicePath == DevicePath);
		}
	}

	public class UsbRegDeviceList : List<UsbRegistry>
	{
	}
}
