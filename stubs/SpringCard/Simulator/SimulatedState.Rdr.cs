// Device stand-in: the state of the simulated reader's reader function (RDR).
namespace SpringCard.SpringCore.Direct.Simulator
{
	internal partial class SimulatedState
	{
		public bool RdrRunning;
	}
}
