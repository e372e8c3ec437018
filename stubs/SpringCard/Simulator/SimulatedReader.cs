// Device stand-in: the simulated reader behind DirectDevice (and every other way to reach "the" reader).
// Its folder is the environment variable SPRINGCARD_SIMULATOR_DIR (default <temp>/springcard-simulator) and holds:
//   reader.json  the reader's state (SimulatedState), loaded, changed and saved by each command under a lock;
//   cards.txt    card identifiers in hex, one a line, each one a card presented while the reader function runs;
//   unplugged    while this file exists, the reader is absent.
using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json;

namespace SpringCard.SpringCore.Direct.Simulator
{
	internal static partial class SimulatedReader
	{
		public const byte STATUS_OK = 0x00;
		public const byte STATUS_UNKNOWN_COMMAND = 0x01;
		public const byte STATUS_WRONG_LENGTH = 0x02;
		public const byte STATUS_NOT_FOUND = 0x03;
		public const byte STATUS_WRONG_STATE = 0x04;
		public const byte STATUS_UNKNOWN_CLASS = 0x0F;

		private static readonly object threadLock = new object();

		internal static string Folder
		{
			get
			{
				string folder = Environment.GetEnvironmentVariable("SPRINGCARD_SIMULATOR_DIR");
				if (string.IsNullOrEmpty(folder))
					folder = Path.Combine(Path.GetTempPath(), "springcard-simulator");
				return folder;
			}
		}

		internal static string CardsFile
		{
			get
			{
				return Path.Combine(Folder, "cards.txt");
			}
		}

		internal static bool Present
		{
			get
			{
				return !File.Exists(Path.Combine(Folder, "unplugged"));
			}
		}

		/* Loads the state, applies the action and saves the state, under a lock that holds other threads and processes */
		internal static T Use<T>(Func<SimulatedState, T> action)
		{
			return Use(action, true);
		}

		internal static void Use(Action<SimulatedState> action)
		{
			Use<bool>(state => { action(state); return true; }, true);
		}

		/* Loads the state and reads from it, without saving */
		internal static T Read<T>(Func<SimulatedState, T> action)
		{
			return Use(action, false);
		}

		private static T Use<T>(Func<SimulatedState, T> action, bool save)
		{
			lock (threadLock)
			{
				Directory.CreateDirectory(Folder);
				string stateFile = Path.Combine(Folder, "reader.json");
				using (FileStream lockFile = new FileStream(Path.Combine(Folder, "reader.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
				{
					for (;;)
					{
						try
						{
							lockFile.Lock(0, 1);
							break;
						}
						catch (IOException)
						{
							Thread.Sleep(10);
						}
					}

					SimulatedState state = new SimulatedState();
					if (File.Exists(stateFile))
						state = JsonConvert.DeserializeObject<SimulatedState>(File.ReadAllText(stateFile), new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });

					T result = action(state);

					if (save)
					{
						string tempFile = stateFile + ".tmp";
						File.WriteAllText(tempFile, JsonConvert.SerializeObject(state, Formatting.Indented));
						if (File.Exists(stateFile))
							File.Replace(tempFile, stateFile, null);
						else
							File.Move(tempFile, stateFile);
					}

					lockFile.Unlock(0, 1);
					return result;
				}
			}
		}

		internal static byte[] Status(byte status, byte[] data = null)
		{
			byte[] response = new byte[1 + ((data != null) ? data.Length : 0)];
			response[0] = status;
			if (data != null)
				Array.Copy(data, 0, response, 1, data.Length);
			return response;
		}

		/* A raw frame: the command's first byte is the INS; the answer is the status byte followed by the data */
		internal static byte[] Exchange(byte cla, byte[] command)
		{
			if (!Present)
				return null;
			if ((command == null) || (command.Length == 0))
				return Status(STATUS_WRONG_LENGTH);

			return Use(state =>
			{
				switch (cla)
				{
					case (byte)DirectDevice.CLA.CONTROL:
						return ExchangeControl(state, command);
					case (byte)DirectDevice.CLA.RDR:
						return ExchangeRdr(state, command);
					case (byte)DirectDevice.CLA.SAM:
						return ExchangeSam(state, command);
					default:
						return Status(STATUS_UNKNOWN_CLASS);
				}
			});
		}

		/*
		 * The Control class (0x58):
		 *   01 <id>               identity text: 01 vendor, 02 product, 03 serial number, 04 version, 05 hardware, 06 firmware
		 *   0C <reg:2>            read a register                 (status 03 when the register is not set)
		 *   0D <reg:2> <value>    write a register (no value: erase it)
		 *   22 FF                 stop the CCID slots             (status 04 when they are not running)
		 *   57                    wink
		 *   A0 / A3               stop / start the reader function (as the RDR class)
		 * Any other INS gives status 01, a wrong length status 02.
		 */
		private static byte[] ExchangeControl(SimulatedState state, byte[] command)
		{
			switch (command[0])
			{
				case 0x01:
					if (command.Length != 2)
						return Status(STATUS_WRONG_LENGTH);
					string text;
					switch (command[1])
					{
						case 0x01: text = state.VendorName; break;
						case 0x02: text = state.ProductName; break;
						case 0x03: text = state.SerialNumber; break;
						case 0x04: text = state.Version; break;
						case 0x05: text = state.HardwareReference; break;
						case 0x06: text = state.FirmwareName; break;
						default: return Status(STATUS_NOT_FOUND);
					}
					return Status(STATUS_OK, System.Text.Encoding.UTF8.GetBytes(text));

				case 0x0C:
					if (command.Length != 3)
						return Status(STATUS_WRONG_LENGTH);
					byte[] value;
					if (!state.ReadRegister((ushort)((command[1] << 8) | command[2]), out value))
						return Status(STATUS_NOT_FOUND);
					return Status(STATUS_OK, value);

				case 0x0D:
					if (command.Length < 3)
						return Status(STATUS_WRONG_LENGTH);
					byte[] data = new byte[command.Length - 3];
					Array.Copy(command, 3, data, 0, data.Length);
					state.WriteRegister((ushort)((command[1] << 8) | command[2]), data);
					return Status(STATUS_OK);

				case 0x22:
					if ((command.Length != 2) || (command[1] != 0xFF))
						return Status(STATUS_WRONG_LENGTH);
					if (!state.CcidSlotsRunning)
						return Status(STATUS_WRONG_STATE);
					state.CcidSlotsRunning = false;
					return Status(STATUS_OK);

				case 0x57:
					state.WinkCount++;
					return Status(STATUS_OK);

				case 0xA0:
				case 0xA3:
					return ExchangeRdr(state, command);

				default:
					return Status(STATUS_UNKNOWN_COMMAND);
			}
		}
	}
}
