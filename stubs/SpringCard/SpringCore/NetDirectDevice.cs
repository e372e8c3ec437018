// Stand-in for SpringCard.SpringCore.Direct.NetDirectDevice: a device reached over the network
// ([udp|tcp://]host[:port], udp on port 3978 by default). The only device on the network here is the simulated
// reader, answering on this machine (127.0.0.1 / localhost).
using System;
using System.Collections.Concurrent;

namespace SpringCard.SpringCore.Direct
{
	public partial class NetDirectDevice : DirectDevice
	{
		private readonly string host;

		private NetDirectDevice(string path, string host) : base(path)
		{
			this.host = host;
		}

		public static NetDirectDevice Create(string path, BlockingCollection<IncomingEvent> eventQueue)
		{
			if (string.IsNullOrEmpty(path))
				return null;
			string protocol = "udp";
			string rest = path;
			int p = rest.IndexOf("://");
			if (p >= 0)
			{
				protocol = rest.Substring(0, p).ToLower();
				rest = rest.Substring(p + 3);
			}
			if ((protocol != "udp") && (protocol != "tcp"))
				return null;
			int port;
			p = rest.LastIndexOf(':');
			if (p >= 0)
			{
				if (!int.TryParse(rest.Substring(p + 1), out port) || (port <= 0) || (port > 65535))
					return null;
				rest = rest.Substring(0, p);
			}
			if ((rest.Length == 0) || (Uri.CheckHostName(rest) == UriHostNameType.Unknown))
				return null;
			NetDirectDevice device = new NetDirectDevice(path, rest);
			device.eventQueue = eventQueue;
			return device;
		}

		public override bool Open()
		{
			if ((host != "127.0.0.1") && (host.ToLower() != "localhost"))
				return false;
			return base.Open();
		}
	}
}
