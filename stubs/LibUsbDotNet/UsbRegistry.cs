// Stand-in for the LibUsbDotNet library (not available).
// Compile-only placeholder (service issue): declarations only, the device issue gives them their
// behaviour.
using System.Collections.Generic;

namespace LibUsbDotNet.Main
{
	/// <summary>
	/// A device seen on the bus, before it is opened.
	/// </summary>
	public abstract class UsbRegistry
	{
		public abstract int Vid { get; }
		public abstract int Pid { get; }
		public abstract int Rev { get; }
		public abstract string DevicePath { get; }
		public abstract string Name { get; }
		public abstract string SymbolicName { get; }
		public abstract bool Open(out UsbDevice usbDevice);
	}

	public class UsbRegDeviceList : List<UsbRegistry>
	{
	}
}
