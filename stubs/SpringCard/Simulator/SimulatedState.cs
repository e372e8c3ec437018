// Device stand-in: the memory of the simulated reader, kept as reader.json in the simulator folder (see SimulatedReader).
// Each part adds its own fields in SimulatedState.<Part>.cs, with defaults that make a fresh reader work.
using System;
using System.Collections.Generic;
using SpringCard.LibCs;

namespace SpringCard.SpringCore.Direct.Simulator
{
	internal partial class SimulatedState
	{
		public string VendorName = "Simulated";
		public string ProductName = "CoreReader";
		public string ProductVariant = "";
		public string SerialNumber = "5C000001";
		public string Version = "1.00";
		public string HardwareReference = "SIM-CORE-1";
		public string FirmwareName = "sim-core";

		/* Register address (4 hex digits) -> value (hex) */
		public SortedDictionary<string, string> Registers = new SortedDictionary<string, string>();

		public string UserKey = "00000000000000000000000000000000";
		public string AdminKey = "00000000000000000000000000000000";

		public bool CcidSlotsRunning = true;
		public int WinkCount;

		internal bool ReadRegister(ushort address, out byte[] value)
		{
			string hex;
			value = null;
			if (!Registers.TryGetValue(address.ToString("X04"), out hex))
				return false;
			value = BinConvert.HexToBytes(hex);
			return true;
		}

		/* An empty or null value erases the register */
		internal void WriteRegister(ushort address, byte[] value)
		{
			if ((value == null) || (value.Length == 0))
				Registers.Remove(address.ToString("X04"));
			else
				Registers[address.ToString("X04")] = BinConvert.ToHex(value);
		}
	}
}
