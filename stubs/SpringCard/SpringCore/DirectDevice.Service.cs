// Stand-in for SpringCard.SpringCore.Direct.DirectDevice: the members the service library (005) calls that no other
// part had written yet. Exchange(byte, ...) and Dispose are complete; the others are compile-only placeholders
// (service issue): each answers "not available" (false / null) and GetLastError() then gives ERR_NOT_IMPLEMENTED.
// The device issue and the tools' issues give them their behaviour: whoever writes the real member deletes its
// placeholder here.
using System;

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
				NO_ERROR,
				ERR_BAD_DATA,
				ERR_BAD_PARAMETER,
				ERR_BAD_LENGTH,
				ERR_BAD_INS,
				ERR_AUTHENTICATION,
				ERR_LOCKED,
				ERR_BAD_STATE,
				ERR_INTERNAL_ERROR,
				ERR_BAD_CLA,
				ERR_BUSY,
				ERR_CANCEL,
				ERR_ACCESS_DENIED,
				ERR_EXECUTE_ERROR,
				ERR_NOT_NOW,
				ERR_NOT_AGAIN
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
				FACTORY_CONFIG_LOCKED = 0x02
			}

			/* The registers that hold per-device values */
			public static readonly Registers[] IndividualRegisters = { Registers.CONFIG_REGISTER_ID };
		}

		public partial class Statistics
		{
			public enum Registers : ushort
			{
			}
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

			public static void FormatEntry(byte id, byte[] raw, out string type, out string content, out UInt64 value)
			{
				type = string.Format("{0:X02}", id);
				content = null;
				value = 0;
			}
		}

		private DeviceError lastError;

		private bool NotImplemented()
		{
			lastError = DeviceError.ERR_NOT_IMPLEMENTED;
			return false;
		}

		public DeviceError GetLastError() { return lastError; }
		public ProtocolI.STA GetLastStatus() { return ProtocolI.STA.NO_ERROR; }

		public string GetPnpId() { return null; }
		public string GetOriginalVendorName() { return null; }
		public string GetOriginalProductName() { return null; }
		public string GetHardwareCharacteristics() { return null; }
		public string GetUniqueId() { return null; }
		public string GetConfigurationId() { return null; }
		public string GetRevision() { return null; }
		public string GetBuildDateTime() { return null; }

		public static bool IsSealValid(byte[] subject, byte[] signature)
		{
			return false;
		}

		public partial class ControlI
		{
			public bool ReaderStart() { return device.NotImplemented(); }
			public bool ReaderStop() { return device.NotImplemented(); }
			public bool Wink() { return device.NotImplemented(); }
			public bool Reset() { return device.NotImplemented(); }
			public bool LoadFactoryConfig(bool preserveIndividuals = false) { return device.NotImplemented(); }

			public bool ReadFreeRegister(ushort id, ref string value)
			{
				return device.NotImplemented();
			}

			public DirectDevice.GetData.BootloaderFlags GetBootloaderFlags()
			{
				device.NotImplemented();
				return null;
			}

			public bool GetData(byte id, out byte[] data)
			{
				data = null;
				return device.NotImplemented();
			}

			public bool GetSealSubject(ref byte[] subject)
			{
				return device.NotImplemented();
			}

			public bool ReadSealSignature(ref byte[] signature)
			{
				return device.NotImplemented();
			}
		}
	}
}
