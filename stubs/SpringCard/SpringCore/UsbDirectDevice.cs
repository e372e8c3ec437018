// Stand-in for SpringCard.SpringCore.Direct.Usb (a device reached through its WinUSB interface), written from its
// callers.
// Compile-only placeholder (service issue): no WinUSB interface is listed; the device issue gives the USB path its
// behaviour.
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace SpringCard.SpringCore.Direct.Usb
{
	public static partial class UsbDirect
	{
		/* The interface paths of the devices */
		public static List<string> EnumDevices()
		{
			return new List<string>();
		}
	}

	public partial class UsbDirectDevice : DirectDevice
	{
		public readonly string DirectPath;

		public UsbDirectDevice(string directPath, BlockingCollection<IncomingEvent> eventQueue, string deviceId) : base(deviceId)
		{
			DirectPath = directPath;
			this.eventQueue = eventQueue;
		}
	}
}
