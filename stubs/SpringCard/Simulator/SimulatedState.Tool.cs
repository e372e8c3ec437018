// Device stand-in: the parts of the simulated reader's memory that the factory tool (003) works on: authenticity seal,
// clock, fuses, statistics counters, battery, factory key and the saved out-of-factory configuration.
using System;
using System.Collections.Generic;
using System.Linq;
using SpringCard.LibCs;

namespace SpringCard.SpringCore.Direct.Simulator
{
	internal partial class SimulatedState
	{
		/* The areas of LoadFactoryConfigEx */
		internal const ushort AreaStatistics = 0x0001;
		internal const ushort AreaConfiguration = 0x0002;
		internal const ushort AreaTemplates = 0x0004;
		internal const ushort AreaSeal = 0x0008;
		internal const ushort AreaKeys = 0x0010;
		internal const ushort AreaSerialNumber = 0x0020;

		/* The seal (signature of the subject) in hex, null when the reader holds none */
		public string SealSignature;
		/* Reader clock minus UTC clock of the host, in ticks */
		public long ClockOffsetTicks;
		/* The out-of-factory configuration (registers 0200-03FF), address -> value in hex */
		public SortedDictionary<string, string> FactoryConfig = new SortedDictionary<string, string>();
		/* SubjectPublicKeyInfo (DER, base64) of the factory key the reader was made with; null: none */
		public string FactoryPublicKey;
		/* The reader's own P-256 private key for ECDH authentication, in hex; made on first use */
		public string EcdhPrivateKey;
		public DirectDevice.GetData.BatteryState Battery = new DirectDevice.GetData.BatteryState { Level = 87, Accumulator = 1740, Current = -85, Voltage = 4.02, Temperature = 26.5 };

		internal byte Fuses
		{
			get
			{
				byte[] value;
				return (ReadRegister((ushort)DirectDevice.Configuration.Registers.FUSE_REGISTER_ID, out value) && (value.Length > 0)) ? value[0] : (byte)0;
			}
			set
			{
				WriteRegister((ushort)DirectDevice.Configuration.Registers.FUSE_REGISTER_ID, (value != 0) ? new byte[] { value } : null);
			}
		}

		internal bool FuseSet(DirectDevice.Configuration.Fuses fuse)
		{
			return (Fuses & (byte)fuse) != 0;
		}

		internal void Count(DirectDevice.Statistics.Registers counter)
		{
			byte[] value;
			uint count = ReadRegister((ushort)counter, out value) ? BinUtils.ToDword(value) : 0;
			count++;
			WriteRegister((ushort)counter, new byte[] { (byte)(count >> 24), (byte)(count >> 16), (byte)(count >> 8), (byte)count });
		}

		internal static bool InRange(string address, ushort first, ushort last)
		{
			ushort a = Convert.ToUInt16(address, 16);
			return (a >= first) && (a <= last);
		}

		internal void EraseRegisters(ushort first, ushort last)
		{
			foreach (string address in Registers.Keys.Where(a => InRange(a, first, last)).ToList())
				Registers.Remove(address);
		}

		/* Blanks the areas given; a locked seal stays */
		internal void Blank(ushort areas)
		{
			if ((areas & AreaStatistics) != 0)
				EraseRegisters(0x0400, 0x04FF);
			if ((areas & AreaConfiguration) != 0)
				EraseRegisters(0x0200, 0x02FF);
			if ((areas & AreaTemplates) != 0)
				EraseRegisters(0x0300, 0x03FF);
			if (((areas & AreaSeal) != 0) && !FuseSet(DirectDevice.Configuration.Fuses.SEAL_LOCKED))
				SealSignature = null;
			if ((areas & AreaKeys) != 0)
			{
				UserKey = AdminKey = new string('0', 32);
				FactoryPublicKey = null;
			}
			if ((areas & AreaSerialNumber) != 0)
				SerialNumber = "";
		}
	}
}
