// Stand-in for SpringCard.LibCs.Nddu.NdduManager (the network device discovery library is not
// available): the discovery exchange over UDP. Frames go to the address named by the environment
// variable NDDU_ADDRESS (default 127.255.255.255, the loopback broadcast) on DevicePort; the
// readers answer to the sender, bound to HostPort.
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

[assembly: InternalsVisibleTo("NetworkReader")]

namespace SpringCard.LibCs.Nddu
{
	/// <summary>
	/// Frames are text: a first line naming the frame, then "key=value" lines.
	///   LOOKUP   host to readers: seq
	///   DEVICE   reader to host: its announce (see NdduDevice)
	///   SETUP    host to readers: seq, mac, password[, newpassword] and the network settings
	///   MESSAGE  reader to host: mac, code (0 = success), text
	/// </summary>
	public class NdduManager
	{
		public const int DevicePort = 3992;
		public const int HostPort = 3993;
		internal const string LookupFrame = "LOOKUP";
		internal const string DeviceFrame = "DEVICE";
		internal const string SetupFrame = "SETUP";
		internal const string MessageFrame = "MESSAGE";

		/* Lookup frames go to the readers' port: this host sees none */
		public Action<string> OnLookup;
		public Action<NdduDevice> OnDeviceData;
		public Action<string, int, string> OnDeviceMessageRaw;

		private UdpClient udp;
		private Thread receiver;
		private volatile bool stopping;
		private int sequence;

		internal static IPEndPoint DevicesEndPoint
		{
			get
			{
				string address = Environment.GetEnvironmentVariable("NDDU_ADDRESS");
				return new IPEndPoint(IPAddress.Parse(string.IsNullOrEmpty(address) ? "127.255.255.255" : address), DevicePort);
			}
		}

		/// <summary>
		/// Binds HostPort (throws when another manager holds it) and starts receiving.
		/// </summary>
		public void Start()
		{
			udp = new UdpClient(new IPEndPoint(IPAddress.Any, HostPort)) { EnableBroadcast = true };
			udp.Client.ReceiveTimeout = 200;
			receiver = new Thread(Receive) { IsBackground = true, Name = "NDDU" };
			receiver.Start();
		}

		public int GetNextSequence()
		{
			return Interlocked.Increment(ref sequence);
		}

		public void Lookup()
		{
			Send(Encoding.UTF8.GetBytes(LookupFrame + "\nseq=" + GetNextSequence() + "\n"));
		}

		public void Send(byte[] frame)
		{
			udp.Send(frame, frame.Length, DevicesEndPoint);
		}

		/// <summary>
		/// Ends the receiving; may be called from a callback.
		/// </summary>
		public void Stop()
		{
			stopping = true;
			if (Thread.CurrentThread != receiver)
				receiver.Join();
		}

		public void Close()
		{
			udp.Close();
		}

		private void Receive()
		{
			while (!stopping)
			{
				string text;
				try
				{
					IPEndPoint from = null;
					text = Encoding.UTF8.GetString(udp.Receive(ref from));
				}
				catch (SocketException)
				{
					continue;
				}

				int p = text.IndexOf('\n');
				string body = (p < 0) ? "" : text.Substring(p + 1);
				switch ((p < 0) ? text : text.Substring(0, p))
				{
					case DeviceFrame:
						OnDeviceData?.Invoke(new NdduDevice(body));
						break;
					case MessageFrame:
						var values = NdduDevice.Parse(body);
						int code;
						int.TryParse(NdduDevice.Value(values, "code"), out code);
						OnDeviceMessageRaw?.Invoke(NdduDevice.Value(values, "mac"), code, NdduDevice.Value(values, "text"));
						break;
				}
			}
		}
	}
}
