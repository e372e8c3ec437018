// Stand-in for SpringCard.SpringCore.Direct.DirectDevice: the members the service library (005) calls that no other
// part writes: the outcome of the last exchange, the identity of the simulated reader, and its reader function.
using System;
using System.Text;
using SpringCard.LibCs;

namespace SpringCard.SpringCore.Direct
{
	public partial class DirectDevice : IDisposable
	{
		public bool Exchange(byte cla, byte[] send, out byte[] recv)
		{
			return Exchange(cla, send, out recv, null);
		}

		public void Dispose()
		{
			Close();
		}

		public enum DeviceError : byte
		{
			NO_ERROR,
			STATUS_ERROR,
			DATA_ERROR,
			ERR_CHANNEL_CLOSED,
			ERR_IO_ERROR,
			ERR_PROTOCOL_FATAL,
			ERR_PROTOCOL_TRUNCATED,
			ERR_PROTOCOL_LENGTH,
			ERR_PROTOCOL_INVALID,
			ERR_NOT_IMPLEMENTED
		}

		public partial class ProtocolI
		{
			public enum STA : byte
			{
				// The statuses the simulated reader answers (SimulatedReader.STATUS_*) first
				NO_ERROR = 0x00,
				ERR_BAD_INS = 0x01,
				ERR_BAD_LENGTH = 0x02,
				ERR_BAD_PARAMETER = 0x03,
				ERR_BAD_STATE = 0x04,
				ERR_BAD_DATA = 0x05,
				ERR_AUTHENTICATION = 0x06,
				ERR_LOCKED = 0x07,
				ERR_INTERNAL_ERROR = 0x08,
				ERR_BUSY = 0x09,
				ERR_CANCEL = 0x0A,
				ERR_ACCESS_DENIED = 0x0B,
				ERR_EXECUTE_ERROR = 0x0C,
				ERR_NOT_NOW = 0x0D,
				ERR_NOT_AGAIN = 0x0E,
				ERR_BAD_CLA = 0x0F
			}
		}

		public partial class Configuration
		{
			public enum Registers : ushort
			{
				FUSE_REGISTER_ID = 0x01FF,
				CONFIG_REGISTER_ID = 0x0200
			}

			[Flags]
			public enum Fuses : byte
			{
				FACTORY_CONFIG_LOCKED = 0x02,
				SEAL_LOCKED = 0x08
			}

			/* The registers that hold per-device values: the ConfigId, then the inventory, location, license key and license
			   cryptogram free registers */
			public static readonly Registers[] IndividualRegisters = { Registers.CONFIG_REGISTER_ID, (Registers)0x0201, (Registers)0x0202, (Registers)0x0209, (Registers)0x020A };
		}

		public partial class GetData
		{
			public partial class BootloaderFlags
			{
				public byte Version;
				public byte Timeout;
				public uint FirmwareBegin;
				public uint FirmwareEnd;
				public uint Rfu;
				public bool Present;
				public bool ForceBootloader;
				public bool ColdReset;
				public bool JustFlashed;
				public bool HasStorage;
				public bool HasVegas;
				public bool HasBattery;
				public bool HasUsb;
				public bool HasEthernet;
				public bool HasAesHW;
			}
		}

		private DeviceError lastError;
		private ProtocolI.STA lastStatus;

		/* Keeps the outcome of an exchange: the answer of the device (status first), null when it did not answer */
		protected void SetLastResult(byte[] recv)
		{
			lastStatus = ProtocolI.STA.NO_ERROR;
			if (recv == null)
				lastError = DeviceError.ERR_IO_ERROR;
			else if (recv.Length == 0)
				lastError = DeviceError.ERR_PROTOCOL_LENGTH;
			else
			{
				lastStatus = (ProtocolI.STA)recv[0];
				lastError = (lastStatus == ProtocolI.STA.NO_ERROR) ? DeviceError.NO_ERROR : DeviceError.STATUS_ERROR;
			}
		}

		public DeviceError GetLastError() { return lastError; }
		public ProtocolI.STA GetLastStatus() { return lastStatus; }

		/* Vendor and product identifiers on USB, in hex */
		public string GetPnpId() { return Identity(state => state.UsbVendorId.ToString("X04") + state.UsbProductId.ToString("X04")); }
		/* The simulated reader carries no other brand than its own */
		public string GetOriginalVendorName() { return Identity(state => state.VendorName); }
		public string GetOriginalProductName() { return Identity(state => state.ProductName); }
		public string GetHardwareCharacteristics() { return Identity(state => state.HardwareCharacteristics); }
		public string GetUniqueId() { return Identity(state => state.UniqueId); }
		public string GetRevision() { return Identity(state => state.Revision); }
		public string GetBuildDateTime() { return Identity(state => state.BuildDateTime); }

		/* The ConfigId register as a GUID text, null when it is empty */
		public string GetConfigurationId()
		{
			byte[] value;
			if (!Control.ReadFreeRegister((ushort)Configuration.Registers.CONFIG_REGISTER_ID, out value) || (value.Length == 0))
				return null;
			byte[] guid = new byte[16];
			Array.Copy(value, guid, Math.Min(value.Length, guid.Length));
			string hex = BinConvert.ToHex(guid);
			return string.Format("{0}-{1}-{2}-{3}-{4}", hex.Substring(0, 8), hex.Substring(8, 4), hex.Substring(12, 4), hex.Substring(16, 4), hex.Substring(20));
		}

		public partial class ControlI
		{
			/* The reader function, as the RDR class commands A3 (start) and A0 (stop) */
			public bool ReaderStart() { return device.Exchange(CLA.RDR, 0xA3, null); }
			public bool ReaderStop() { return device.Exchange(CLA.RDR, 0xA0, null); }

			/* A register holding text (UTF-8); the value is left as it is when the register cannot be read */
			public bool ReadFreeRegister(ushort id, ref string value)
			{
				byte[] raw;
				if (!ReadFreeRegister(id, out raw))
					return false;
				value = Encoding.UTF8.GetString(raw).TrimEnd('\0');
				return true;
			}
		}
	}
}
