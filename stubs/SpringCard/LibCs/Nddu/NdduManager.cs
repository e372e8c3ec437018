// Stand-in for SpringCard.LibCs.Nddu (the network device discovery protocol of the network readers), written from its
// callers.
// Compile-only placeholder (service issue): nothing is sent on the network and no device answers; the lookup and
// setup issue gives the protocol its behaviour.
namespace SpringCard.LibCs.Nddu
{
	public partial class NdduManager
	{
		public delegate void OnLookupCallback(string info);
		public delegate void OnDeviceDataCallback(NdduDevice device);
		public delegate void OnDeviceMessageRawCallback(string macAddress, int code, string message);

		public OnLookupCallback OnLookup;
		public OnDeviceDataCallback OnDeviceData;
		public OnDeviceMessageRawCallback OnDeviceMessageRaw;

		private int sequence;

		public void Start()
		{
		}

		public void Lookup()
		{
		}

		public void Send(byte[] message)
		{
		}

		public int GetNextSequence()
		{
			return ++sequence;
		}

		public void Stop()
		{
		}

		public void Close()
		{
		}
	}

	public partial class NdduDevice
	{
		public readonly string Announce;

		public NdduDevice(string announce)
		{
			Announce = announce;
		}

		public string MacAddress;
		public string Type;
		public string Mode;
		public string Port;
		public bool DhcpEnable;
		public string Ipv4Address;
		public string Ipv4Mask;
		public string Ipv4Gateway;
		public string ConfigGotoPage;
		public long Uptime = -1;
		public string Dns1;
		public string Dns2;

		public void SetDhcpIpConfig()
		{
			DhcpEnable = true;
		}

		public void SetStaticIpConfig(string address, string mask, string gateway, string dns1, string dns2)
		{
			DhcpEnable = false;
			Ipv4Address = address;
			Ipv4Mask = mask;
			Ipv4Gateway = gateway;
			Dns1 = dns1;
			Dns2 = dns2;
		}

		public byte[] NetworkConfigMessage(int sequence, string writePassword, byte[] options)
		{
			return new byte[0];
		}
	}
}
