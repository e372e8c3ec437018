// Stand-in for the PC/SC transport of SpringCard.SpringCore.Direct: a device reached through a PC/SC reader
// (SCardControl, or SCardTransmit when forced). The PC/SC reader here is the simulated reader.
namespace SpringCard.SpringCore.Direct.PCSC
{
	public partial class PcscDirectDevice : DirectDevice
	{
		internal const string PathPrefix = "pcsc:";

		public readonly bool UseTransmitApi;

		public PcscDirectDevice(string deviceId, bool useTransmitApi) : base(deviceId)
		{
			UseTransmitApi = useTransmitApi;
		}
	}
}
