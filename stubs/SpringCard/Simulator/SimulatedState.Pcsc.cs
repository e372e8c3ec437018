// Device stand-in: the card in the simulated PC/SC reader (see SimulatedPcsc), kept with the reader's state: a
// 64-byte memory card.
namespace SpringCard.SpringCore.Direct.Simulator
{
	internal partial class SimulatedState
	{
		public SimulatedPcscCard PcscCard = new SimulatedPcscCard();
	}

	internal class SimulatedPcscCard
	{
		public string Atr = "3B8F8001804F0CA0000003060300030000000068";
		public string Uid = "04A1B2C3D4E580";
		/* The card's memory (hex), read and written by the storage card commands */
		public string Memory = new string('0', 2 * 64);
	}
}
