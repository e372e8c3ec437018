// Stand-in for the members of the Control accessor of SpringCard.SpringCore.Direct.DirectDevice that the factory tool
// (003) calls: information data, battery and bootloader, factory configuration and blanking, authenticity seal,
// clock, fuses, reset, shutdown and wink, acting on the simulated reader.
using System;
using System.Linq;
using System.Text;
using SpringCard.LibCs;
using SpringCard.SpringCore.Direct.Simulator;

namespace SpringCard.SpringCore.Direct
{
	public partial class DirectDevice
	{
		public partial class ControlI
		{
			/* Runs the action on the reader's state; failed when the device is not open */
			private T Run<T>(Func<SimulatedState, T> action, T failed)
			{
				if (!device.Active())
					return failed;
				return SimulatedReader.Use(action);
			}

			/* True with null data when the reader has no such entry */
			public bool GetData(byte id, out byte[] data)
			{
				byte[] response;
				data = null;
				if (!device.Exchange(CLA.CONTROL, new byte[] { 0x01, id }, out response) || (response.Length == 0))
					return false;
				if (response[0] == SimulatedReader.STATUS_NOT_FOUND)
					return true;
				if (response[0] != SimulatedReader.STATUS_OK)
					return false;
				data = BinUtils.Copy(response, 1, response.Length - 1);
				return true;
			}

			public GetData.BatteryState GetBatteryState()
			{
				return Run(state => state.Battery, null);
			}

			public GetData.BootloaderFlags GetBootloaderFlags()
			{
				return Run(state => new GetData.BootloaderFlags
				{
					Version = state.BootloaderVersion,
					Timeout = 3,
					Present = true,
					ForceBootloader = state.BootloaderRunning,
					HasBattery = true,
					HasUsb = true,
					HasAesHW = true,
					FirmwareBegin = state.FirmwareAddress,
					FirmwareEnd = state.FirmwareAddress + (uint)state.FirmwareImage.Length
				}, null);
			}

			/* areas: bits of SimulatedState.Area* */
			public bool LoadFactoryConfigEx(ushort areas)
			{
				return Run(state => { state.Blank(areas); return true; }, false);
			}

			/* The distinguished name of the reader, in UTF-8 */
			public bool GetSealSubject(out byte[] subject)
			{
				string dn = Run(state => "O=" + state.VendorName + ",OU=" + state.ProductName + ",CN=" + state.SerialNumber, null);
				subject = (dn != null) ? Encoding.UTF8.GetBytes(dn) : null;
				return dn != null;
			}

			/* True with a null signature when the reader holds no seal */
			public bool ReadSealSignature(out byte[] signature)
			{
				string hex = null;
				signature = null;
				if (!Run(state => { hex = state.SealSignature; return true; }, false))
					return false;
				if (hex != null)
					signature = BinConvert.HexToBytes(hex);
				return true;
			}

			/* null erases the seal; fails once the seal is locked */
			public bool WriteSealSignature(byte[] signature)
			{
				return Run(state =>
				{
					if (state.FuseSet(Configuration.Fuses.SEAL_LOCKED))
						return false;
					state.SealSignature = ((signature != null) && (signature.Length > 0)) ? BinConvert.ToHex(signature) : null;
					return true;
				}, false);
			}

			/* The reader's clock, in UTC */
			public bool GetDateTime(ref DateTime dateTime)
			{
				long offset = 0;
				if (!Run(state => { offset = state.ClockOffsetTicks; return true; }, false))
					return false;
				dateTime = new DateTime(DateTime.UtcNow.Ticks + offset, DateTimeKind.Utc);
				return true;
			}

			public bool SetDateTime(DateTime dateTimeUtc)
			{
				long offset = dateTimeUtc.Ticks - DateTime.UtcNow.Ticks;
				return Run(state => { state.ClockOffsetTicks = offset; return true; }, false);
			}

			public bool LockFuses(byte fuses)
			{
				return Run(state => { state.Fuses |= fuses; return true; }, false);
			}

			public bool UnlockFuses(byte fuses)
			{
				return Run(state => { state.Fuses &= (byte)~fuses; return true; }, false);
			}

			/* Keeps the configuration (registers 0200-03FF) as the out-of-factory one; fails once it is locked */
			public bool SaveFactoryConfig()
			{
				return Run(state =>
				{
					if (state.FuseSet(Configuration.Fuses.FACTORY_CONFIG_LOCKED))
						return false;
					state.FactoryConfig.Clear();
					foreach (var register in state.Registers.Where(r => SimulatedState.InRange(r.Key, 0x0200, 0x03FF)))
						state.FactoryConfig.Add(register.Key, register.Value);
					return true;
				}, false);
			}

			/* Brings the configuration back to the out-of-factory one, keeping the individual registers if asked */
			public bool LoadFactoryConfig(bool preserveIndividuals = false)
			{
				return Run(state =>
				{
					var kept = state.Registers.Where(r => preserveIndividuals && Configuration.IndividualRegisters.Contains((Configuration.Registers)Convert.ToUInt16(r.Key, 16))).ToList();
					state.EraseRegisters(0x0200, 0x03FF);
					foreach (var register in state.FactoryConfig.Concat(kept))
						state.Registers[register.Key] = register.Value;
					return true;
				}, false);
			}

			/* Applies the configuration without a reset */
			public bool ReloadConfig()
			{
				return Run(state => { state.Count(Statistics.Registers.APPLY_COUNT); return true; }, false);
			}

			public bool Reset()
			{
				SimulatedReader.Authenticated = SimulatedReader.NotAuthenticated;
				return Run(state => { state.Count(Statistics.Registers.RESET_COUNT); return true; }, false);
			}

			public bool Shutdown()
			{
				SimulatedReader.Authenticated = SimulatedReader.NotAuthenticated;
				return Run(state => { state.Count(Statistics.Registers.SHUTDOWN_COUNT); return true; }, false);
			}

			public bool Wink()
			{
				return device.Exchange(CLA.CONTROL, 0x57, null);
			}
		}
	}
}
