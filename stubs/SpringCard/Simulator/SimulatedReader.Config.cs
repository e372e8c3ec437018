// Device stand-in: the SAM class (0x53) commands of the simulated reader that a configuration tool sends.
using System;

namespace SpringCard.SpringCore.Direct.Simulator
{
	internal static partial class SimulatedReader
	{
		/*
		 * The SAM class (0x53):
		 *   83                 load the default configuration: the configuration and template registers (0200-03FF)
		 *                      go back to the out-of-factory configuration (FactoryConfig)
		 *   89 01 00           read the PN5180 configuration kept in NVM (status 03 when it is erased)
		 *   89 01 01 <image>   write it
		 *   89 01 02           erase it
		 */
		private static byte[] ExchangeSam(SimulatedState state, byte[] command)
		{
			switch (command[0])
			{
				case 0x83:
					if (command.Length != 1)
						return Status(STATUS_WRONG_LENGTH);
					state.EraseRegisters(0x0200, 0x03FF);
					foreach (var register in state.FactoryConfig)
						state.Registers[register.Key] = register.Value;
					return Status(STATUS_OK);

				case 0x89:
					if ((command.Length < 3) || (command[1] != 0x01))
						return Status(STATUS_WRONG_LENGTH);
					switch (command[2])
					{
						case 0x00:
							if (command.Length != 3)
								return Status(STATUS_WRONG_LENGTH);
							if (state.PnNvm.Length == 0)
								return Status(STATUS_NOT_FOUND);
							return Status(STATUS_OK, state.PnNvm);
						case 0x01:
							if (command.Length == 3)
								return Status(STATUS_WRONG_LENGTH);
							state.PnNvm = new byte[command.Length - 3];
							Array.Copy(command, 3, state.PnNvm, 0, state.PnNvm.Length);
							return Status(STATUS_OK);
						case 0x02:
							if (command.Length != 3)
								return Status(STATUS_WRONG_LENGTH);
							state.PnNvm = new byte[0];
							return Status(STATUS_OK);
						default:
							return Status(STATUS_UNKNOWN_COMMAND);
					}

				default:
					return Status(STATUS_UNKNOWN_COMMAND);
			}
		}
	}
}
