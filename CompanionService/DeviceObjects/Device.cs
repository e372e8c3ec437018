/*
 * Describes one connected reader for JSON output and runs device operations through the
 * DirectDevice held in Direct. These operations cover ATECC key slots, configuration registers,
 * bootloader and firmware data, firmware loading, raw exchanges, data slots, statistics, and the
 * LED and buzzer. The ShouldSerializeX methods use Json.NET's conditional-serialization
 * convention, so empty fields and internal paths stay out of the JSON. Direct must first be set by
 * AssignDirectDevice or by a successful AssignPcscOnlyDevice, because the operational methods use
 * it without a null check. A configuration write goes from the public WriteConfig to the private
 * JSON parser and then to WriteConfigEx, which reloads factory settings, may derive a ConfigId,
 * writes the registers and resets the device.
 */
using System;
using System.Collections.Generic;

using System.Linq;
using System.Threading.Tasks;


using SpringCard.LibCs;
using SpringCard.PCSC;
using SpringCard.SpringCore.Direct;
using SpringCard.SpringCore.Direct.PCSC;

using CompanionService.Common;
using CompanionService.Rest;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Web;

namespace CompanionService.DeviceObjects
{
	/// <summary>
	/// Public fields and properties form the JSON description of the device, and the methods
	/// further down act on the hardware through Direct.
	/// </summary>
	public class Device : JsonableObject
	{
		/// <summary>
		/// Created in the constructor and tagged with the DeviceId, so every log line of this
		/// device can be told apart from those of other devices.
		/// </summary>
		private Logger logger;
		public string DeviceId { get; private set; }

		public string Name;
		public string FriendlyName;
		/// <summary>
		/// Leaves FriendlyName out of the JSON when it is null or identical to Name, so the same
		/// string is not written twice.
		/// </summary>
		public bool ShouldSerializeFriendlyName()
		{
			return FriendlyName != null && FriendlyName != Name;
		}
		public string Channel;
		public string Profile;
		public string Status;
		public string PnpId;
		public string Mode;
		/// <summary>
		/// Only null hides Mode, so an empty string is still serialized, unlike the fields below
		/// that use IsNullOrEmpty.
		/// </summary>
		public bool ShouldSerializeMode()
		{
			return Mode != null;
		}
		public int VendorId;
		public int ProductId;
		public string VendorName;
		public bool ShouldSerializeVendorName()
		{
			return !string.IsNullOrEmpty(VendorName);
		}
		public string ProductName;
		public bool ShouldSerializeProductName()
		{
			return !string.IsNullOrEmpty(ProductName);
		}
		public string ProductVariant;
		public bool ShouldSerializeProductVariant()
		{
			return !string.IsNullOrEmpty(ProductVariant);
		}
		public string SerialNumber;
		public bool ShouldSerializeSerialNumber()
		{
			return !string.IsNullOrEmpty(SerialNumber);
		}
		public string Version;
		public string Firmware;
		public bool ShouldSerializeFirmware()
		{
			return !string.IsNullOrEmpty(Firmware);
		}

		public string Hardware;
		public bool ShouldSerializeHardware()
		{
			return !string.IsNullOrEmpty(Hardware);
		}

		public string Characteristics;
		public bool ShouldSerializeCharacteristics()
		{
			return !string.IsNullOrEmpty(Characteristics);
		}

		public string UniqueId;
		public bool ShouldSerializeUniqueId()
		{
			return !string.IsNullOrEmpty(UniqueId);
		}

		public string ConfigId;
		public bool ShouldSerializeConfigId()
		{
			return !string.IsNullOrEmpty(ConfigId);
		}

		public string Inventory;
		public bool ShouldSerializeInventory()
		{
			return !string.IsNullOrEmpty(Inventory);
		}

		public string Location;
		public bool ShouldSerializeLocation()
		{
			return !string.IsNullOrEmpty(Location);
		}

		public string Application;
		public bool ShouldSerializeApplication()
		{
			return !string.IsNullOrEmpty(Application);
		}

		public string LicenseKey;
		public bool ShouldSerializeLicenseKey()
		{
			return !string.IsNullOrEmpty(LicenseKey);
		}

		public string LicenseCryptogram;
		public bool ShouldSerializeLicenseCryptogram()
		{
			return !string.IsNullOrEmpty(LicenseCryptogram);
		}

		public string DirectPath;
		/// <summary>
		/// Always false, so DirectPath stays in memory for the service and never appears in the
		/// JSON; PcscPnpId, HidPnpId, CdcPnpId, Direct and PcscOnlyDevice follow the same pattern.
		/// </summary>
		public bool ShouldSerializeDirectPath()
		{
			return false;
		}

		public string PcscPnpId;
		public bool ShouldSerializePcscPnpId()
		{
			return false;
		}
		/// <summary>
		/// Collects every PC/SC reader name seen for this device, together with its computed id, in
		/// two arrays kept index-aligned.
		/// </summary>
		public class PcscInfo : JsonableObject
		{
			public string[] Names { get; private set; }

			public string[] ReaderIds { get; private set; }

			/// <summary>
			/// Adds a reader only if neither its name nor its computed id is already present, so
			/// Names[i] always pairs with ReaderIds[i]. Example: SetReader("A"), SetReader("B"),
			/// then SetReader("A") leaves Names as ["A","B"]. Each accepted name rebuilds both
			/// arrays by copying them into lists.
			/// </summary>
			public void SetReader(string ReaderName)
			{
				String ReaderId = CompanionServiceUtils.ComputeId(ReaderName);
				// la toute premiere fois
				if (Names == null || ReaderIds == null)
				{
					Names = new String[1];
					Names[0] = ReaderName;
					ReaderIds = new String[1];
					ReaderIds[0] = ReaderId;
				}
				// sinon, on venait dalready mettre un reader dedans
				// il ne faut pas repasser lautre
				else if (Names.Contains(ReaderName) || ReaderIds.Contains(ReaderId))
				{
					return;
				}
				// sinon, on met le nouveau en supplement du premier
				else
				{
					var names = new List<string>(this.Names);
					names.Add(ReaderName);
					this.Names = names.ToArray();
					var readerIds = new List<string>(this.ReaderIds);
					readerIds.Add(ReaderId);
					this.ReaderIds = readerIds.ToArray();
				}
			}

			/// <summary>
			/// Applies SetReader to each name in order, so duplicates inside the array are dropped
			/// as well; a null array makes the foreach throw.
			/// </summary>
			public void SetReaders(string[] ReaderNames)
			{
				foreach (string s in ReaderNames)
				{
					SetReader(s);
				}
			}
		}
		public PcscInfo Pcsc;
		public bool ShouldSerializePcsc()
		{
			return Pcsc != null;
		}

		public string HidPnpId;
		public bool ShouldSerializeHidPnpId()
		{
			return false;
		}
		public string HidInstance;
		public bool ShouldSerializeHidInstance()
		{
			return HidInstance != null;
		}

		public string CdcPnpId;
		public bool ShouldSerializeCdcPnpId()
		{
			return false;
		}
		public string CommPort;
		public bool ShouldSerializeCommPort()
		{
			return CommPort != null;
		}

		public string PhysAddress;
		public bool ShouldSerializePhysAddress()
		{
			return PhysAddress != null;
		}

		public string IpAddress;
		public bool ShouldSerializeIpAddress()
		{
			return IpAddress != null;
		}

		public string IpAddress6;
		public bool ShouldSerializeIpAddress6()
		{
			return IpAddress6 != null;
		}

		public string SealSubject;
		public bool ShouldSerializeSealSubject()
		{
			return !string.IsNullOrEmpty(SealSubject);
		}
		public byte[] SealSignature;
		public bool ShouldSerializeSealSignature()
		{
			return SealSignature != null;
		}

		/// <summary>
		/// Emitted whenever SealSubject is non-null, even when it is empty and SealSubject itself
		/// is therefore left out.
		/// </summary>
		public bool Genuine;
		public bool ShouldSerializeGenuine()
		{
			return SealSubject != null;
		}

		/// <summary>
		/// Null until an Assign method sets it; AssignPcscOnlyDevice sets it back to null when the
		/// reader is not accepted.
		/// </summary>
		public DirectDevice Direct { get; private set; }
		public bool ShouldSerializeDirect()
		{
			return false;
		}

		/// <summary>
		/// Set to true as soon as AssignPcscOnlyDevice starts and never cleared, whether or not the
		/// probe succeeds.
		/// </summary>
		internal bool PcscOnlyDevice { get; private set; }
		internal bool ShouldSerializePcscOnlyDevice()
		{
			return false;
		}

		public Device(string DeviceId)
		{
			logger = new Logger(this, DeviceId);
			this.DeviceId = DeviceId;
		}

		internal void AssignDirectDevice(DirectDevice directDevice)
		{
			logger.debug("Associating the Companion Service device to a Direct device...");
			logger.debug("\tType of Direct device={0}", directDevice.GetType().ToString());
			Direct = directDevice;
		}

		/// <summary>
		/// Opens a PC/SC direct channel on readerName and probes it. Only a SCARD_DEVICE_OK result
		/// leads to reading the version and PnpId, deriving the vendor and product ids, and letting
		/// the device list explore this device while the channel is open. It returns true only in
		/// that case. In every other case the DirectDevice is disposed and Direct is set back to
		/// null. probeResult becomes SCARD_DEVICE_NOT_FOUND when Open fails.
		/// </summary>
		internal bool AssignPcscOnlyDevice(DeviceListObject devices, string readerName, out SCardDirectDevice.ProbeResult probeResult)
		{
			bool isSmartReader = false;

			PcscOnlyDevice = true;
			logger.debug("Associating the Companion Service device to a PC/SC-only device...");

			Direct = new SCardDirectDevice(readerName);
			if (Direct.Open())
			{
				probeResult = ((SCardDirectDevice)Direct).Probe();
				logger.trace("Status of PC/SC device: {0}", probeResult.ToString());
				if (probeResult == SCardDirectDevice.ProbeResult.SCARD_DEVICE_OK)
				{
					Version = Direct.GetVersion();
					PnpId = Direct.GetPnpId();

					try
					{
						// The lengths tested below are those of the PnpId as the reader reported
						// it, before the prefix and the version are added to the string. Any
						// exception, such as bad hex or a null Version, is swallowed: PnpId may
						// then already carry its prefix while VendorId and ProductId stay at zero.
						byte[] PnpIdBytes = BinConvert.HexToBytes(PnpId);
						if (PnpIdBytes.Length == 4 || PnpIdBytes.Length == 6)
						{
							// A 4- or 6-byte id gets the byte "02" put in front, which gives it
							// the same layout as the 5- and 7-byte ids handled below.
							PnpId = string.Format("{0:X02}", 0x02) + PnpId;
						}

						// Version is firmware version: we need to split it in two sections
						if ((PnpIdBytes.Length == 4) || (PnpIdBytes.Length == 5))
						{
							string[] versionSplit = Version.Split('.');
							if (versionSplit.Length >= 2)
							{
								int.TryParse(versionSplit[0], out int version1);
								int.TryParse(versionSplit[1], out int version2);
								// Each version part is written as at least two decimal digits, and
								// a part that does not parse becomes "00". Example: PnpId
								// "AABBCCDD" with Version "2.5" becomes "02AABBCCDD0205".
								PnpId = PnpId + version1.ToString("00") + version2.ToString("00");
							}
						}

						if ((PnpIdBytes.Length == 4) || (PnpIdBytes.Length == 6))
						{
							// For 4- and 6-byte ids, vendor and product are the first two
							// big-endian words, so "AABBCCDD" gives VendorId 0xAABB and ProductId
							// 0xCCDD. For 5- and 7-byte ids, the leading prefix byte is skipped.
							VendorId = PnpIdBytes[0] << 8 | PnpIdBytes[1];
							ProductId = PnpIdBytes[2] << 8 | PnpIdBytes[3];
						}
						else if ((PnpIdBytes.Length == 5) || (PnpIdBytes.Length == 7))
						{
							VendorId = PnpIdBytes[1] << 8 | PnpIdBytes[2];
							ProductId = PnpIdBytes[3] << 8 | PnpIdBytes[4];
						}
					}
					catch
					{
						// ignore any exception
					}

					// Called before Direct.Close, so the exploration can still talk to the reader.
					devices.ExploreUnderlyingDevice(this);
					isSmartReader = true;
				}
				Direct.Close();
			}
			else
			{
				probeResult = SCardDirectDevice.ProbeResult.SCARD_DEVICE_NOT_FOUND;
			}

			if (!isSmartReader)
			{
				logger.debug("Disposing the PC/SC Direct device");
				Direct.Dispose();
				Direct = null;
			}

			return isSmartReader;
		}

		/// <summary>
		/// Expects a JSON object that maps a hex slot id to a hex private key, and passes a null
		/// value on as a null key. Unparsable JSON returns false before the chip is touched. Null
		/// or empty input writes nothing and returns true. Keys that parse to the same slot keep
		/// the last value. Slots are written one by one, and the first failure stops the loop,
		/// leaving the earlier slots written.
		/// </summary>
		public bool WriteAtecc(string json)
		{
			Dictionary<byte, byte[]> slotsToWrite = new Dictionary<byte, byte[]>();

			if (!string.IsNullOrEmpty(json))
			{
				logger.debug("Reading the configuration from input JSON");

				Dictionary<string, string> eccConf = null;
				try
				{
					eccConf = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
				}
				catch
				{
					// ignore any exception
				}

				if (eccConf == null)
				{
					logger.trace("WriteAtecc: bad data");
					return false;
				}

				foreach (KeyValuePair<string, string> slot in eccConf)
				{
					byte slotId = BinConvert.HexToByte(slot.Key);
					byte[] prvkey = null;
					if (slot.Value != null)
					{
						prvkey = BinConvert.HexToBytes(slot.Value);
					}

					slotsToWrite[slotId] = prvkey;
				}
			}
			else
			{
				logger.debug("Empty configuration");
			}

			bool ret = true;
			foreach (KeyValuePair<byte, byte[]> slot in slotsToWrite)
			{
				if (!Direct.AtCrypto.SetEccPrivateKey(slot.Key, slot.Value, true))
				{
					ret = false;
					break;
				}
			}
			return ret;
		}

		public bool BlankAtecc()
		{
			// The chip type is fixed here, whatever chip the device actually carries.
			return Direct.AtCrypto.Blank(DirectDevice.AtCryptoI.Chip.CRYPTO608B);
		}


		/// <summary>
		/// Queries slots 0x00 through 0x0D and skips any slot whose read fails or returns no key.
		/// The result is an indented JSON object keyed by the hex slot id, for example "05":
		/// "&lt;hex key&gt;".
		/// </summary>
		public string ReadAteccPublicKeys()
		{
			JObject eccPublic = new JObject();


			for (byte slotId = 0; slotId <= 0x0D; slotId++)
			{
				byte[] pubkey = null;

				if (Direct.AtCrypto.GetEccPublicKey(slotId, out pubkey))
				{
					if (pubkey != null)
					{
						JProperty prop = new JProperty(BinConvert.ToHex(slotId), BinConvert.ToHex(pubkey));
						eccPublic.Add(prop);
					}
				}
			}

			return JsonConvert.SerializeObject(eccPublic, Newtonsoft.Json.Formatting.Indented);
		}

		/// <summary>
		/// Turns a device status into a translated message and falls back to the enum name for any
		/// value not listed.
		/// </summary>
		private string GuessStatusMessage(DirectDevice.ProtocolI.STA lastStatus)
		{
			switch (lastStatus)
			{
				case DirectDevice.ProtocolI.STA.NO_ERROR:
					return T._("No error");
				case DirectDevice.ProtocolI.STA.ERR_BAD_DATA:
					return T._("Device rejected our data");
				case DirectDevice.ProtocolI.STA.ERR_BAD_PARAMETER:
					return T._("Device rejected our parameters");
				case DirectDevice.ProtocolI.STA.ERR_BAD_LENGTH:
					return T._("Device rejected our length");
				case DirectDevice.ProtocolI.STA.ERR_BAD_INS:
					return T._("Device rejected our INStruction");
				case DirectDevice.ProtocolI.STA.ERR_AUTHENTICATION:
					return T._("Device authentication error");
				case DirectDevice.ProtocolI.STA.ERR_LOCKED:
					return T._("Device reported a protocol violation");
				case DirectDevice.ProtocolI.STA.ERR_BAD_STATE:
					return T._("Device reported a buffer overflow");
				case DirectDevice.ProtocolI.STA.ERR_INTERNAL_ERROR:
					return T._("Device reported an internal error");
				case DirectDevice.ProtocolI.STA.ERR_BAD_CLA:
					return T._("Device rejected our CLAss");
				case DirectDevice.ProtocolI.STA.ERR_BUSY:
					return T._("Device is busy");
				case DirectDevice.ProtocolI.STA.ERR_CANCEL:
					return T._("Operation cancelled on device");
				case DirectDevice.ProtocolI.STA.ERR_ACCESS_DENIED:
					return T._("Device access denied");
				case DirectDevice.ProtocolI.STA.ERR_EXECUTE_ERROR:
					return T._("Device reported an execution error");
				case DirectDevice.ProtocolI.STA.ERR_NOT_NOW:
					return T._("Protocol violation - Unexpected time extension");
				case DirectDevice.ProtocolI.STA.ERR_NOT_AGAIN:
					return T._("Protocol violation - Unexpected chaining");
				default:
					return lastStatus.ToString();
			}
		}

		/// <summary>
		/// For NO_ERROR, STATUS_ERROR and DATA_ERROR the message comes from the status code. Other
		/// known errors have their own text, and unknown ones fall back to the enum name.
		/// </summary>
		private string GuessErrorMessage(DirectDevice.DeviceError lastError, DirectDevice.ProtocolI.STA lastStatus)
		{
			switch (lastError)
			{
				case DirectDevice.DeviceError.NO_ERROR:
				case DirectDevice.DeviceError.STATUS_ERROR:
				case DirectDevice.DeviceError.DATA_ERROR:
					return GuessStatusMessage(lastStatus);
				case DirectDevice.DeviceError.ERR_CHANNEL_CLOSED:
					return T._("The communication channel is closed");
				case DirectDevice.DeviceError.ERR_IO_ERROR:
					return T._("A communication error as occurred");
				case DirectDevice.DeviceError.ERR_PROTOCOL_FATAL:
					return T._("Protocol violation - Device error");
				case DirectDevice.DeviceError.ERR_PROTOCOL_TRUNCATED:
					return T._("Protocol violation - Response truncated");
				case DirectDevice.DeviceError.ERR_PROTOCOL_LENGTH:
					return T._("Protocol violation - Response empty");
				case DirectDevice.DeviceError.ERR_PROTOCOL_INVALID:
					return T._("Protocol violation - Response invalid");
				case DirectDevice.DeviceError.ERR_NOT_IMPLEMENTED:
					return T._("Internal error - Function not implemented");
				default:
					return lastError.ToString();
			}
		}

		public string GuessErrorMessage()
		{
			// Reads whatever error and status Direct recorded last, so callers such as
			// WriteConfigEx call this right after the operation that failed.
			DirectDevice.DeviceError lastError = Direct.GetLastError();
			DirectDevice.ProtocolI.STA lastStatus = Direct.GetLastStatus();
			string message = GuessErrorMessage(lastError, lastStatus);
			logger.debug("Error {0:X02}, Status {1:X02} -> Message: {2}", (byte)lastError, (byte)lastStatus, message);
			return message;
		}

		/// <summary>
		/// Reads every individual register except CONFIG_REGISTER_ID and skips those that fail or
		/// are empty. It returns a JSON object of four-digit hex register ids mapped to hex values,
		/// the same key/value shape that WriteConfig parses.
		/// </summary>
		public string ReadDeviceSpecificConfig()
		{
			JObject writeRegisters = new JObject();

			logger.debug("Reading current individuals registers");
			foreach (DirectDevice.Configuration.Registers registerId in DirectDevice.Configuration.IndividualRegisters)
			{
				if (registerId == DirectDevice.Configuration.Registers.CONFIG_REGISTER_ID) continue;

				byte[] value;
				if (Direct.Control.ReadFreeRegister((UInt16)registerId, out value))
				{
					if ((value != null) && (value.Length > 0))
					{
						logger.debug("\t{0:X04}={1}", (ushort)registerId, BinConvert.ToHex(value));


						JProperty prop = new JProperty(BinConvert.ToHex((ushort)registerId), BinConvert.ToHex(value));
						writeRegisters.Add(prop);
					}
				}
			}

			return JsonConvert.SerializeObject(writeRegisters, Newtonsoft.Json.Formatting.Indented);
		}

		/// <summary>
		/// Bit values are 2, 4, 8 and 16, and no flag uses 1. PreserveIndividuals together with
		/// WriteOnlyIndividuals makes the write loop skip every register.
		/// </summary>
		[Flags]
		public enum WriteConfigFlags { ComputeGuid = 1 << 1, PreserveIndividuals = 1 << 2, WriteOnlyIndividuals = 1 << 3, DontResetAfterWrite = 1 << 4 }

		/// <summary>
		/// Steps run in this order: (1) check the registers or reload the factory configuration,
		/// (2) optionally derive the ConfigId, (3) write the registers, (4) reset. The early return
		/// for a non-individual register happens before anything is sent, so there is no reset.
		/// Every later failure jumps to SkipWrite, which resets the device and returns false.
		/// writeRegisters must not be null because its Count is read.
		/// </summary>
		private bool WriteConfigEx(Dictionary<UInt16, byte[]> writeRegisters, WriteConfigFlags writeFlags, out bool deviceResetting, out byte[] newConfigGuid, out string errorMsg)
		{
			newConfigGuid = null;
			errorMsg = null;

			// In this mode the factory configuration is not reloaded, so every register not in the
			// request keeps its current value.
			if ((writeFlags & WriteConfigFlags.WriteOnlyIndividuals) != 0)
			{
				// Make sure only Individual registers are concerned
				logger.debug("Writing only individual registers");
				foreach (KeyValuePair<ushort, byte[]> writeRegister in writeRegisters)
				{
					if (!DirectDevice.Configuration.IndividualRegisters.Contains((DirectDevice.Configuration.Registers)writeRegister.Key))
					{
						logger.debug("Not allowed to write register {0:X04} (not an individual register)", writeRegister.Key);
						errorMsg = T._("Register not in accept list");
						deviceResetting = false;
						return false;
					}
				}
			}
			else
			{
				logger.debug("Restoring out-of-factory configuration");
				// Passing true asks the device to keep its individual registers while it restores
				// the factory values.
				if (!Direct.Control.LoadFactoryConfig((writeFlags & WriteConfigFlags.PreserveIndividuals) != 0))
				{
					logger.trace("Failed to load factory config");
					// This message may be replaced below by a more precise diagnosis taken from
					// the fuse register.
					errorMsg = GuessErrorMessage();

					if (!Direct.Control.ReadRegister((UInt16)DirectDevice.Configuration.Registers.FUSE_REGISTER_ID, out byte[] fuseRegister))
					{
						logger.warning("The fuse register is not readable");
						errorMsg = GuessErrorMessage();
					}
					else
					{
						if ((fuseRegister == null) || (fuseRegister.Length < 1))
						{
							logger.warning("The fuse register is empty");
							errorMsg = T._("Fuse register empty - Device is not ready for delivery");
						}
						else if ((fuseRegister[0] & (byte)DirectDevice.Configuration.Fuses.FACTORY_CONFIG_LOCKED) == 0)
						{
							logger.warning("The lock factory config fuse is not set");
							errorMsg = T._("Factory configuration not set - Device is not ready for delivery");
						}
					}

					// Only the service setting lets a device that failed the factory reload go on:
					// the registers are then erased by hand, otherwise the write is aborted.
					if (Globals.ServiceConfig.Settings.OvercomeDevicesNotFactoryReady)
					{
						logger.info("Overcoming the issue - Clearing the registers manually");

						// Writes null, meaning empty, to each register from CONFIG_REGISTER_ID
						// through 0x03FF. Individual registers are kept when PreserveIndividuals
						// is set, and the first failed erase aborts the whole write.
						for (UInt16 regId = (UInt16)DirectDevice.Configuration.Registers.CONFIG_REGISTER_ID;
									regId <= 0x03FF;
									regId++)
						{
							if (DirectDevice.Configuration.IndividualRegisters.Contains((DirectDevice.Configuration.Registers)regId))
							{
								if ((writeFlags & WriteConfigFlags.PreserveIndividuals) != 0)
								{
									logger.debug("\t{0:X04}: preserved", regId);
									continue;
								}
							}
							else if ((writeFlags & WriteConfigFlags.WriteOnlyIndividuals) != 0)
							{
								logger.debug("\t{0:X04}: not individual", regId);
								continue;
							}

							logger.debug("\t{0:X04}=(empty)", regId);
							if (!Direct.Control.WriteRegister(regId, null))
							{
								logger.debug("Failed to erase register {0:X04} (this is a fatal error)", regId);
								goto SkipWrite;
							}
						}
					}
					else
					{
						logger.debug("Device has not undergone the factory process (this is a fatal error)");
						goto SkipWrite;
					}
				}
			}

			// Runs after the factory reload, so the ConfigId read here is the one in effect after
			// the reload. It is padded or cut to 16 bytes and becomes the result if no new value
			// is derived.
			if ((writeFlags & WriteConfigFlags.ComputeGuid) != 0)
			{
				logger.debug("Reading the out-of-factory ConfigId");
				byte[] oldConfigGuid;
				if (!Direct.Control.ReadFreeRegister((UInt16)DirectDevice.Configuration.Registers.CONFIG_REGISTER_ID, out oldConfigGuid))
				{
					oldConfigGuid = null;
				}
				if (oldConfigGuid != null)
				{
					oldConfigGuid = BinUtils.EnsureSize(oldConfigGuid, 16, 16);
					logger.trace("Out-of-factory ConfigId={0}", CompanionServiceUtils.ComputeGuid(oldConfigGuid));
				}

				newConfigGuid = oldConfigGuid;

				if (writeRegisters != null)
				{
					// If the user has set the ConfigId explicitly, we don't compute it
					if (writeRegisters.ContainsKey((UInt16)DirectDevice.Configuration.Registers.CONFIG_REGISTER_ID))
					{
						// A ConfigId supplied by the client is returned as it is and written with
						// the other registers.
						newConfigGuid = writeRegisters[(UInt16)DirectDevice.Configuration.Registers.CONFIG_REGISTER_ID];
						logger.trace("ConfigId set to {0} by the client application", CompanionServiceUtils.ComputeGuid(newConfigGuid));
					}
					else
					{
						// Compute a new ConfigId using the MD5 as hashing algorithm
						// The input data is a "_(CONFIGID:16)|RegisterId(2)|Value|RegisterId(2)|Value...|"
						// where RegisterId is the little-endian representation of the cleared register Id
						// and Value the full content of the register

						MD5 md5 = new MD5();
						// Example: writing register 0x0201 = 01 with an existing ConfigId G hashes
						// LE(CONFIG_REGISTER_ID), then G, then 01 02, then 01. The result depends
						// on the order in which the dictionary enumerates its entries.
						bool updated = false;

						if (oldConfigGuid != null)
						{
							md5.Update(BinUtils.FromWord((UInt16)DirectDevice.Configuration.Registers.CONFIG_REGISTER_ID, BinUtils.Endianness.LittleEndian));
							md5.Update(oldConfigGuid);
						}

						foreach (KeyValuePair<UInt16, byte[]> writeRegister in writeRegisters)
						{
							if (writeRegister.Key == (UInt16)DirectDevice.Configuration.Registers.CONFIG_REGISTER_ID) continue;
							// Individual registers are left out of the hash, so the ConfigId
							// reflects only the shared configuration and not the per-device
							// values.
							if (DirectDevice.Configuration.IndividualRegisters.Contains((DirectDevice.Configuration.Registers)writeRegister.Key)) continue;

							md5.Update(BinUtils.FromWord(writeRegister.Key, BinUtils.Endianness.LittleEndian));
							md5.Update(writeRegister.Value);

							updated = true;
						}

						// A request with no shared register changes nothing, and the ConfigId read
						// from the device is returned.
						if (updated)
						{
							newConfigGuid = md5.Final();
							logger.trace("New ConfigId={0}", CompanionServiceUtils.ComputeGuid(newConfigGuid));

							// Put into the map so that the loop below writes the new ConfigId to
							// the device along with the other registers.
							writeRegisters[(UInt16)DirectDevice.Configuration.Registers.CONFIG_REGISTER_ID] = newConfigGuid;
						}
						else
						{
							logger.trace("ConfigId is empty");
						}
					}
				}
			}

			if (writeRegisters.Count > 0)
			{
				logger.debug("Actually writing the new configuration");
				foreach (KeyValuePair<UInt16, byte[]> writeRegister in writeRegisters)
				{
					// The same skip rules as the manual erase: individual registers are kept under
					// PreserveIndividuals, and shared ones are skipped under WriteOnlyIndividuals.
					if (DirectDevice.Configuration.IndividualRegisters.Contains((DirectDevice.Configuration.Registers)writeRegister.Key))
					{
						if ((writeFlags & WriteConfigFlags.PreserveIndividuals) != 0)
						{
							logger.debug("\t{0:X04}: preserved", writeRegister.Key);
							continue;
						}
					}
					else if ((writeFlags & WriteConfigFlags.WriteOnlyIndividuals) != 0)
					{
						logger.debug("\t{0:X04}: not individual", writeRegister.Key);
						continue;
					}

					logger.debug("\t{0:X04}={1}", writeRegister.Key, BinConvert.ToHex(writeRegister.Value));
					if (!Direct.Control.WriteRegister(writeRegister.Key, writeRegister.Value))
					{
						errorMsg = GuessErrorMessage();
						logger.debug("Failed to write register {0:X04}, this is a fatal error ({1})", writeRegister, errorMsg);
						goto SkipWrite;
					}
				}
			}

			// deviceResetting tells the caller that the device is restarting after a successful
			// write.
			if ((writeFlags & WriteConfigFlags.DontResetAfterWrite) == 0)
			{
				logger.debug("Resetting the device");
				deviceResetting = true;
				Direct.Control.Reset();
			}
			else
			{
				deviceResetting = false;
			}

			return true;

		// Every failure after the initial check lands here, and the device is reset even when
		// DontResetAfterWrite is set.
		SkipWrite:

			logger.debug("Resetting the device");
			deviceResetting = true;
			Direct.Control.Reset();

			return false;
		}

		/// <summary>
		/// Parses a JSON object of hex register ids mapped to hex values, where a null value means
		/// write the register empty. An empty or null json gives an empty map, which still reloads
		/// the factory configuration (unless WriteOnlyIndividuals is set) and resets the device.
		/// Unparsable JSON returns false without touching the device.
		/// </summary>
		private bool WriteConfig(string json, WriteConfigFlags writeFlags, out bool deviceResetting, out byte[] newConfigGuid, out string errorMsg)
		{
			Dictionary<UInt16, byte[]> writeRegisters = new Dictionary<UInt16, byte[]>();

			newConfigGuid = null;

			if (!string.IsNullOrEmpty(json))
			{
				logger.debug("Reading the configuration from input JSON");

				Dictionary<string, string> config = null;
				try
				{
					config = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
				}
				catch
				{
					// ignore any exception
				}

				if (config == null)
				{
					logger.trace("WriteConfig: bad data");
					errorMsg = T._("JSON object is invalid");
					deviceResetting = false;
					return false;
				}

				foreach (KeyValuePair<string, string> register in config)
				{
					UInt16 registerNumber = BinConvert.HexToWord(register.Key);
					byte[] registerValue = null;
					if (register.Value != null)
					{
						registerValue = BinConvert.HexToBytes(register.Value);
					}

					// Ids that parse to the same register keep the last value.
					writeRegisters[registerNumber] = registerValue;
				}
			}
			else
			{
				logger.debug("Empty configuration");
			}

			return WriteConfigEx(writeRegisters, writeFlags, out deviceResetting, out newConfigGuid, out errorMsg);
		}

		/// <summary>
		/// configInfo is filled only on success. Its ConfigId is built from the GUID bytes returned
		/// by the write, which stay null when ComputeGuid is not set or no ConfigId could be read.
		/// </summary>
		public bool WriteConfig(string json, WriteConfigFlags writeFlags, out bool deviceResetting, out CompanionRestData.ConfigInfo configInfo, out string errorMsg)
		{
			configInfo = null;
			bool ret = WriteConfig(json, writeFlags, out deviceResetting, out byte[] configGuid, out errorMsg);
			if (ret)
			{
				configInfo = new CompanionRestData.ConfigInfo();
				configInfo.ConfigId = CompanionServiceUtils.ComputeGuid(configGuid);
			}
			return ret;
		}

		/// <summary>
		/// Passes a null configuration, so the device only gets its factory reload, optionally
		/// reports its ConfigId, and resets unless told not to.
		/// </summary>
		public bool BlankConfig(WriteConfigFlags writeFlags, out bool deviceResetting, out CompanionRestData.ConfigInfo configInfo, out string errorMsg)
		{
			return WriteConfig(null, writeFlags, out deviceResetting, out configInfo, out errorMsg);
		}

		/// <summary>
		/// Copies the bootloader flags into a BootloaderInfo. Cpu, BootloaderVersion and
		/// HasExternalFlash are not set and keep their default values. Returns false when the
		/// device gives no flags.
		/// </summary>
		protected virtual bool ReadBootloaderInfo(out BootloaderInfo value)
		{
			value = null;
			DirectDevice.GetData.BootloaderFlags flags;

			flags = Direct.Control.GetBootloaderFlags();
			if (flags == null) return false;

			value = new BootloaderInfo();
			value.Version = flags.Version;
			value.Timeout = flags.Timeout;
			value.Present = flags.Present;
			value.ForceBootloader = flags.ForceBootloader;
			value.ColdReset = flags.ColdReset;
			value.JustFlashed = flags.JustFlashed;
			value.HasStorage = flags.HasStorage;
			value.HasVegas = flags.HasVegas;
			value.HasBattery = flags.HasBattery;
			value.HasUsb = flags.HasUsb;
			value.HasEthernet = flags.HasEthernet;
			value.HasAesHW = flags.HasAesHW;
			value.FirmwareBegin = flags.FirmwareBegin;
			value.FirmwareEnd = flags.FirmwareEnd;
			value.Rfu = flags.Rfu;
			
			return true;
		}

		/// <summary>
		/// Returns the info as JSON, or null when the bootloader flags are not available.
		/// </summary>
		public string ReadBootloaderInfo()
		{
			if (ReadBootloaderInfo(out BootloaderInfo info))
				return JsonConvert.SerializeObject(info);
			else
				return null;
		}

		/// <summary>
		/// Plain data holder that is serialized as it is for the bootloader endpoint.
		/// </summary>
		public class BootloaderInfo : JsonableObject
		{
			public string Cpu;
			public long Version;
			public long Timeout;
			public bool Present;
			public bool ForceBootloader;
			public bool ColdReset;
			public bool JustFlashed;
			public long BootloaderVersion;
			public bool HasStorage;
			public bool HasAesHW;
			public bool HasEthernet;
			public bool HasUsb;
			public bool HasBattery;
			public bool HasVegas;
			public bool HasExternalFlash;
			public long FirmwareBegin;
			public long FirmwareEnd;
			public long Rfu;
		}

		/// <summary>
		/// The two preparatory exchanges are sent without checking their results. A failed write
		/// that reports the firmware as already up to date is treated as success, with no error
		/// response.
		/// </summary>
		public bool LoadFirmware(byte[] firmwareBuffer, out bool alreadyUpToDate, out CompanionRestController.RestResponse errorResponse)
		{
			// Reset the booloader and wait for the USB connection to drop/rise
			Direct.Exchange(DirectDevice.CLA.NONE, 0x22, new byte[] { 0xFF });

			// trick - Leave coldreset state
			Direct.Exchange(DirectDevice.CLA.NONE, 0xA0, null);

			if (!Direct.Dfu.Write(firmwareBuffer, true, out alreadyUpToDate))
			{
				if (alreadyUpToDate)
				{
					errorResponse = null;
					return true;
				}
				else
				{
					errorResponse = CompanionRestController.RestResponse.Error("Failed to load the firmware");
					return false;
				}
			}

			errorResponse = null;
			return true;
		}

		/// <summary>
		/// The two preparatory exchanges are sent before the file is read, so they happen even when
		/// the file turns out to be invalid. In this overload any failed write is returned as an
		/// error, whatever alreadyUpToDate says.
		/// </summary>
		public bool LoadFirmware(string firmwareFile, out bool alreadyUpToDate, out CompanionRestController.RestResponse errorResponse)
		{
			alreadyUpToDate = false;

			// Reset the booloader and wait for the USB connection to drop/rise
			Direct.Exchange(DirectDevice.CLA.NONE, 0x22, new byte[] { 0xFF });

			// trick - Leave coldreset state
			Direct.Exchange(DirectDevice.CLA.NONE, 0xA0, null);

			if (!Direct.Dfu.LoadFromFile(firmwareFile, out byte[] dfuHeader, out byte[] firmwareBuffer))
			{
				errorResponse = CompanionRestController.RestResponse.Error("Firmware file is invalid");
				return false;
			}
			if (firmwareBuffer == null)
			{
				errorResponse = CompanionRestController.RestResponse.Error("Firmware file is empty");
				return false;
			}

			if (!Direct.Dfu.Write(firmwareBuffer, true, out alreadyUpToDate))
			{
				errorResponse = CompanionRestController.RestResponse.Error("Failed to load the firmware");
				return false;
			}

			errorResponse = null;
			return true;
		}

		/// <summary>
		/// Command is a hex string whose first byte is the class byte and whose remaining bytes are
		/// the data. A negative Timeout, the default, keeps the exchange's own timeout.
		/// </summary>
		public class ExchangeCommand
		{
			public string Command;
			public long Timeout = -1;
		}

		/// <summary>
		/// Each check returns null with its own error message: bad JSON, missing command, bad hex,
		/// empty command, then a failed exchange. Example: "0A1122" is sent with class 0x0A and
		/// data 11 22, while "0A" alone is sent with null data. The response is returned as hex
		/// inside an ExchangeResponse.
		/// </summary>
		public string Exchange(string json, out CompanionRestController.RestResponse errorResponse)
		{
			ExchangeCommand request;
			try
			{
				request = JsonConvert.DeserializeObject<ExchangeCommand>(json);
			}
			catch
			{
				errorResponse = CompanionRestController.RestResponse.Error("Invalid data");
				return null;
			}
			// An empty body or the literal JSON null deserialises to a null request.
			if ((request == null) || string.IsNullOrEmpty(request.Command))
			{
				errorResponse = CompanionRestController.RestResponse.Error("Command missing");
				return null;
			}

			byte[] command;
			try
			{
				command = BinConvert.HexToBytes(request.Command);
			}
			catch
			{
				errorResponse = CompanionRestController.RestResponse.Error("Command invalid");
				return null;
			}
			if (command.Length == 0)
			{
				errorResponse = CompanionRestController.RestResponse.Error("Command empty");
				return null;
			}

			byte cla = command[0];
			byte[] data = null;
			if (command.Length > 1)
			{
				data = BinUtils.Copy(command, 1, command.Length - 1);
			}

			bool ret;
			byte[] response;
			if (request.Timeout >= 0)
				ret = Direct.Exchange(cla, data, out response, DirectDevice.ExchangeOptions.Create((uint)request.Timeout));
			else
				ret = Direct.Exchange(cla, data, out response);
			if (!ret)
			{
				errorResponse = CompanionRestController.RestResponse.Error("Exchange failed");
				return null;
			}

			CompanionRestData.ExchangeResponse r = new CompanionRestData.ExchangeResponse();
			r.Response = BinConvert.ToHex(response);

			errorResponse = null;
			return r.ToString();
		}

		public string ReadData()
		{
			JObject data = new JObject();

			// The counter is a UInt16 because a byte counter would wrap from 0xFF to 0x00 and
			// never fail the <= 0xFF test.
			for (UInt16 slotId = 0x00; slotId <= 0xFF; slotId++)
			{
				byte[] slot = null;

				if (Direct.Control.GetData((byte)slotId, out slot))
				{
					if ((slot != null) && (slot.Length > 0))
					{
						string type;
						string content;
						UInt64 value;

						DirectDevice.GetData.FormatEntry((byte)slotId, slot, out type, out content, out value);

						if (string.IsNullOrEmpty(content))
						{
							// FormatEntry gives either text content or a numeric value, and the
							// number is used only when there is no text.
							data.Add(type, value);
						}
						else
						{
							data.Add(type, content);
						}
					}
				}
			}

			return JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.Indented);
		}

		/// <summary>
		/// Always returns true. Each field holds whatever the corresponding Direct getter returns.
		/// </summary>
		protected virtual bool ReadFirmwareInfo(out CompanionRestData.FirmwareInfo value)
		{
			value = new CompanionRestData.FirmwareInfo();
			value.Vendor = Direct.GetOriginalVendorName();
			value.Product = Direct.GetOriginalProductName();
			value.Firmware = Direct.GetFirmwareName();
			value.Version = Direct.GetVersion();
			value.Revision = Direct.GetRevision();
			value.BuildDateTime = Direct.GetBuildDateTime();
			return true;
		}

		public string ReadFirmwareInfo()
		{
			if (ReadFirmwareInfo(out CompanionRestData.FirmwareInfo info))
				return JsonConvert.SerializeObject(info);
			else
				return null;
		}

		public string ReadStatistics()
		{
			JObject stats = new JObject();

			// Only 4-byte registers in the 0x0400 to 0x04FF range are reported. An id without an
			// enum name is reported under its low byte in hex.
			for (UInt16 registerId = 0x0400; registerId <= 0x04FF; registerId++)
			{
				byte[] registerValue = null;
				if (Direct.Control.ReadRegister(registerId, out registerValue))
				{
					if ((registerValue != null) && (registerValue.Length == 4))
					{
						string name;
						try
						{
							// Enum.GetName throws when the boxed UInt16 does not match the enum's
							// underlying type, and the catch then uses the same low-byte name.
							// Example: an unnamed 0x0412 is reported as "12".
							name = Enum.GetName(typeof(DirectDevice.Statistics.Registers), registerId) ?? BinConvert.ToHex((byte)(registerId & 0xff));
						}
						catch
						{
							name = BinConvert.ToHex((byte)(registerId & 0xff));
						}
						ulong value = BinUtils.ToDword(registerValue);
						JProperty prop = new JProperty(name, value);
						stats.Add(prop);
					}
				}
			}

			return JsonConvert.SerializeObject(stats, Newtonsoft.Json.Formatting.Indented);
		}

		/// <summary>
		/// Shape of the JSON accepted by WriteUi.
		/// </summary>
		private class UiCommand
		{
			public string Color;
			public string Pattern;
			public int Buzzer;
		}

		/// <summary>
		/// Matches names without regard to case, so "Blink" gives 0x04, and any unknown name gives
		/// 0x0F. A null name throws.
		/// </summary>
		public byte GetPattern(string name)
		{
			switch (name.ToLower())
			{
				case "off":
					return 0x00;
				case "on":
				case "solid":
					return 0x01;
				case "blink-slow":
					return 0x02;
				case "flash":
					return 0x03;
				case "blink-fast":
				case "blink":
					return 0x04;
				case "breath":
					return 0x05;
				default:
					return 0x0F;
			}
		}

		/// <summary>
		/// Returns red, green and blue bytes, each set to the pattern for the channels the color
		/// uses. Example: "yellow" with pattern 0x02 gives {02, 02, 00}. An unknown color leaves
		/// all three at zero.
		/// </summary>
		public byte[] GetRgbColorPattern(string name, byte pattern = 0x01)
		{
			byte[] rgbPattern = new byte[3];

			switch (name.ToLower())
			{
				case "red":
					rgbPattern[0] = pattern;
					break;
				case "green":
					rgbPattern[1] = pattern;
					break;
				case "blue":
					rgbPattern[2] = pattern;
					break;
				case "yellow":
					rgbPattern[0] = rgbPattern[1] = pattern;
					break;
				case "cyan":
					rgbPattern[1] = rgbPattern[2] = pattern;
					break;
				case "magenta":
				case "pink":
					rgbPattern[0] = rgbPattern[2] = pattern;
					break;
				case "white":
					rgbPattern[0] = rgbPattern[1] = rgbPattern[2] = pattern;
					break;
				default:
					break;
			}

			return rgbPattern;
		}

		/// <summary>
		/// The base version only logs and fails, so every UI method on a plain Device returns
		/// false. RestoreUi passes null here to ask for the default LED state.
		/// </summary>
		virtual protected bool SetRgbLed(byte[] rgb_pattern)
		{
			logger.warning("SetRgbLed not implemented");
			return false;
		}

		virtual protected bool SetBuzzer(int time_ms)
		{
			logger.warning("SetBuzzer not implemented");
			return false;
		}

		/// <summary>
		/// Waits and then calls RestoreUi, whose result is ignored.
		/// </summary>
		private async void RestoreUiLater(int time_ms)
		{
			await Task.Delay(time_ms);
			RestoreUi();
		}

		/// <summary>
		/// Sets a fast blue blink, then a 400 ms buzz, and schedules a restore after 2500 ms
		/// without waiting for it. If the LED call fails, the buzzer is not tried and nothing is
		/// scheduled.
		/// </summary>
		virtual public bool Wink()
		{
			byte pattern = GetPattern("blink-fast");
			byte[] rgbPattern = GetRgbColorPattern("blue", pattern);

			if (!SetRgbLed(rgbPattern))
				return false;
			if (!SetBuzzer(400))
				return false;

			Task.Run(() =>
			{
				RestoreUiLater(2500);
			}).ConfigureAwait(false);

			return true;
		}

		/// <summary>
		/// Pattern defaults to solid when only Color is given. A Buzzer value of 0 leaves the
		/// buzzer untouched. An empty input is an empty request; invalid JSON is not caught here.
		/// </summary>
		public bool WriteUi(string json)
		{
			// The LED is set before the buzzer, and a failure returns false at once. Example:
			// {"Color":"red","Pattern":"breath"} sends {05, 00, 00}.
			UiCommand request = JsonConvert.DeserializeObject<UiCommand>(json);
			if (request == null)
				request = new UiCommand();
			if (!string.IsNullOrEmpty(request.Color))
			{
				byte pattern = 0x01;
				if (!string.IsNullOrEmpty(request.Pattern))
				{
					pattern = GetPattern(request.Pattern);
				}

				byte[] rgbPattern = GetRgbColorPattern(request.Color, pattern);

				if (!SetRgbLed(rgbPattern))
					return false;
			}
			if (request.Buzzer != 0)
				if (!SetBuzzer(request.Buzzer))
					return false;

			return true;
		}

		/// <summary>
		/// Puts the LED back to its default with null and stops the buzzer with 0. The buzzer is
		/// skipped when the LED call fails.
		/// </summary>
		public bool RestoreUi()
		{
			if (!SetRgbLed(null))
				return false;
			if (!SetBuzzer(0))
				return false;

			return true;
		}
	}
}
