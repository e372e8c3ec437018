// Stand-in for SpringCard.PCSC.SCardChannel: presence of the card and exclusive connection, for the SAM slot of the
// simulated reader (Simulator/SimulatedPcsc.Sam.cs), which always holds its SAM.
using SpringCard.SpringCore.Direct.Simulator;

namespace SpringCard.PCSC
{
	public partial class SCardChannel
	{
		internal bool Connected { get; private set; }

		public bool CardPresent
		{
			get
			{
				return SimulatedPcsc.HoldsSam(ReaderName);
			}
		}

		public bool ConnectExclusive()
		{
			Connected = CardPresent;
			return Connected;
		}
	}
}
