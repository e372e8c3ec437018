// Stand-in for SpringCard.SpringCore.Direct.Usb (a device reached through its USB vendor interface), written from its
// callers: the interface paths are those of the simulated reader on the bus (DirectDevice.GetList).
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace SpringCard.SpringCore.Direct.Usb
{
	public static partial class UsbDirect
	{
		/* The interface paths of the devices */
		public static List<string> EnumDevices()
		{
			return DirectDevice.GetList(DirectDevice.ListMode.Direct);
		}
	}

	public partial class UsbDirectDevice : DirectDevice
	{
		public readonly string DirectPath;

		/* The events of the device are posted into eventQueue, under deviceId */
		public UsbDirectDevice(string directPath, BlockingCollection<IncomingEvent> eventQueue, string deviceId) : base(deviceId)
		{
			DirectPath = directPath;
			this.eventQueue = eventQueue;
		}

		/* Fails when the interface is no longer on the bus */
		public override bool Open()
		{
			return UsbDirect.EnumDevices().Contains(DirectPath) && base.Open();
		}

		/* The interface is handed back to the system; the device's events still come, until Close */
		public override void Release()
		{
			opened = false;
		}
	}
}
