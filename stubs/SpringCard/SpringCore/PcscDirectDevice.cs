// Stand-in for the PC/SC transport of SpringCard.SpringCore.Direct: a device reached through a PC/SC reader. The PC/SC
// reader here is the simulated reader, which takes the frames alike whether the transmit API is forced or not.
namespace SpringCard.SpringCore.Direct.PCSC
{
	public partial class PcscDirectDevice : DirectDevice
	{
		internal const string PathPrefix = "pcsc:";

		public PcscDirectDevice(string deviceId) : base(deviceId)
		{
		}
	}
}
