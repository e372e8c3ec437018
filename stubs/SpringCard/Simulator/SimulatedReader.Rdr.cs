// Device stand-in: the RDR class of the simulated reader (its reader function). While the function runs, the cards
// listed in cards.txt are presented to it (see DirectDevice.Events.cs).
namespace SpringCard.SpringCore.Direct.Simulator
{
	internal static partial class SimulatedReader
	{
		/*
		 * The RDR class (0x52), also accepted under the Control class:
		 *   A3    start the reader function
		 *   A0    stop the reader function
		 */
		private static byte[] ExchangeRdr(SimulatedState state, byte[] command)
		{
			if (command.Length != 1)
				return Status(STATUS_WRONG_LENGTH);
			switch (command[0])
			{
				case 0xA3:
					state.RdrRunning = true;
					return Status(STATUS_OK);
				case 0xA0:
					state.RdrRunning = false;
					return Status(STATUS_OK);
				default:
					return Status(STATUS_UNKNOWN_COMMAND);
			}
		}
	}
}
