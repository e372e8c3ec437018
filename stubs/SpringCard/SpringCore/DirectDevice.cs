// Stand-in for SpringCard.SpringCore.Direct.DirectDevice: a SpringCore device reached over USB, PC/SC, the network or
// the Companion service. Here every path leads to the simulated reader (Simulator/SimulatedReader.cs).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using SpringCard.LibCs;
using SpringCard.SpringCore.Direct.PCSC;
using SpringCard.SpringCore.Direct.Simulator;

namespace SpringCard.SpringCore.Direct
{
	public partial class DirectDevice
	{
		[Flags]
		public enum ListMode
		{
			Direct = 0x01,
			PcscControl = 0x02,
			PcscAll = 0x04,
			Companion = 0x08
		}

		[Flags]
		public enum DeviceCreateOptionsE
		{
			ForceTransmitApi = 0x01
		}

		public enum KeySelect : byte
		{
			Admin = 0x00,
			User = 0x01,
			KEY_SELECT_ADMIN = Admin,
			KEY_SELECT_USER = User
		}

		public enum CLA : byte
		{
			NONE = 0x00,
			RDR = 0x52,
			SAM = 0x53,
			CONTROL = 0x58,
			Control = CONTROL
		}

		public partial class ExchangeOptions
		{
			public uint Timeout;

			public static ExchangeOptions Create(uint timeout)
			{
				return new ExchangeOptions { Timeout = timeout };
			}
		}

		public static bool UseLogger;

		protected static readonly Logger logger = new Logger(typeof(DirectDevice).FullName);

		internal const string UsbPathPrefix = "usb:";

		protected string deviceId;
		protected bool opened;
		protected BlockingCollection<IncomingEvent> eventQueue;

		private uint statFrames;
		private uint statBytesSent;
		private uint statBytesReceived;
		private long statTotalMs;
		private uint statMaxMs;

		public DirectDevice(string deviceId)
		{
			this.deviceId = deviceId;
			Control = new ControlI(this);
		}

		public static List<string> GetList(ListMode mode)
		{
			List<string> result = new List<string>();
			if ((mode & ListMode.Companion) != 0)
				result.AddRange(CompanionDirectDevice.GetList());
			if (!SimulatedReader.Present)
				return result;
			string serialNumber = SimulatedReader.Read(state => state.SerialNumber);
			if ((mode & ListMode.Direct) != 0)
				result.Add(UsbPathPrefix + serialNumber);
			if ((mode & (ListMode.PcscControl | ListMode.PcscAll)) != 0)
				result.Add(PcscDirectDevice.PathPrefix + SimulatedReader.Read(state => state.VendorName + " " + state.ProductName) + " 0");
			return result;
		}

		public static DirectDevice Create(List<string> paths, int index, DeviceCreateOptionsE options, BlockingCollection<IncomingEvent> eventQueue)
		{
			if ((paths == null) || (index < 0) || (index >= paths.Count))
				return null;
			string path = paths[index];
			DirectDevice device;
			if (path.StartsWith(UsbPathPrefix))
				device = new DirectDevice(path);
			else if (path.StartsWith(PcscDirectDevice.PathPrefix))
				device = new PcscDirectDevice(path);
			else if (path.StartsWith(CompanionDirectDevice.PathPrefix))
				device = new CompanionDirectDevice(path.Substring(CompanionDirectDevice.PathPrefix.Length));
			else
				return null;
			device.eventQueue = eventQueue;
			return device;
		}

		/* A placeholder for the actions that need no device: it never opens */
		public static DirectDevice CreateNoDevice()
		{
			return new DirectDevice(null);
		}

		public virtual bool Open()
		{
			if ((deviceId == null) || !SimulatedReader.Present)
				return false;
			opened = true;
			statFrames = statBytesSent = statBytesReceived = statMaxMs = 0;
			statTotalMs = 0;
			if (eventQueue != null)
				StartEvents();
			return true;
		}

		public virtual void Close()
		{
			StopEvents();
			opened = false;
		}

		public virtual void Release()
		{
			Close();
		}

		public virtual bool Active()
		{
			return opened && SimulatedReader.Present;
		}

		public virtual bool Exchange(byte cla, byte[] send, out byte[] recv, ExchangeOptions options)
		{
			recv = null;
			if (!opened)
				return false;

			if (UseLogger)
				logger.trace("<{0:X02} {1}", cla, BinConvert.ToHex(send));
			Stopwatch stopwatch = Stopwatch.StartNew();
			recv = SimulatedReader.Exchange(cla, send);
			SetLastResult(recv);
			uint ms = (uint)stopwatch.ElapsedMilliseconds;

			statFrames++;
			statBytesSent += 1 + (uint)((send != null) ? send.Length : 0);
			statTotalMs += ms;
			if (ms > statMaxMs)
				statMaxMs = ms;
			if (recv == null)
			{
				if (UseLogger)
					logger.error("The device does not answer");
				return false;
			}
			statBytesReceived += (uint)recv.Length;
			if (UseLogger)
				logger.trace(">{0}", BinConvert.ToHex(recv));
			return true;
		}

		public virtual bool Exchange(byte cla, byte cmd, byte[] send_data, out byte sta, out byte[] recv_data, ExchangeOptions options)
		{
			sta = 0xFF;
			recv_data = null;
			byte[] send = new byte[1 + ((send_data != null) ? send_data.Length : 0)];
			send[0] = cmd;
			if (send_data != null)
				Array.Copy(send_data, 0, send, 1, send_data.Length);
			byte[] recv;
			if (!Exchange(cla, send, out recv, options) || (recv.Length == 0))
				return false;
			sta = recv[0];
			recv_data = new byte[recv.Length - 1];
			Array.Copy(recv, 1, recv_data, 0, recv_data.Length);
			return true;
		}

		/* Sends command (INS first) under cla: true when the device answers, whatever its status (response[0]) */
		public bool Exchange(CLA cla, byte[] command, out byte[] response)
		{
			return Exchange((byte)cla, command, out response, null);
		}

		/* True only when the device answers with the OK status */
		public bool Exchange(CLA cla, byte ins, byte[] data)
		{
			byte sta;
			byte[] recv_data;
			return Exchange((byte)cla, ins, data, out sta, out recv_data, null) && (sta == SimulatedReader.STATUS_OK);
		}

		public void GetSessionStatistics(out uint frames, out uint bytesSent, out uint bytesReceived, out uint meanResponseMs, out uint maxResponseMs)
		{
			frames = statFrames;
			bytesSent = statBytesSent;
			bytesReceived = statBytesReceived;
			meanResponseMs = (statFrames > 0) ? (uint)(statTotalMs / statFrames) : 0;
			maxResponseMs = statMaxMs;
		}

		internal virtual string Identity(Func<SimulatedState, string> field)
		{
			if (!opened)
				return null;
			return SimulatedReader.Read(field);
		}

		public string GetVendorName() { return Identity(state => state.VendorName); }
		public string GetProductName() { return Identity(state => state.ProductName); }
		public string GetDetectedProductVariant() { return Identity(state => state.ProductVariant); }
		public string GetSerialNumber() { return Identity(state => state.SerialNumber); }
		public string GetVersion() { return Identity(state => state.Version); }
		public string GetHardwareReference() { return Identity(state => state.HardwareReference); }
		public string GetFirmwareName() { return Identity(state => state.FirmwareName); }
	}
}
