// Device stand-in: a network reader on the discovery port (see SpringCard.LibCs.Nddu.NdduManager).
// Usage: NetworkReader.exe MAC [TYPE [WRITE-PASSWORD]]. It answers each lookup with its announce,
// takes the setup frames addressed to its MAC (checking the write password when it has one) and
// prints each new network setting. It runs until its standard input ends.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SpringCard.LibCs.Nddu;

namespace NetworkReader
{
	static class Program
	{
		static int Main(string[] args)
		{
			if (args.Length < 1)
			{
				Console.Error.WriteLine("Usage: NetworkReader.exe MAC [TYPE [WRITE-PASSWORD]]");
				return 1;
			}

			NdduDevice device = new NdduDevice("mac=" + args[0] + "\ntype=" + ((args.Length > 1) ? args[1] : "NetworkReader")
				+ "\nmode=tcp-server\nport=3999\ndhcp=1\nip=127.0.0.1\nmask=255.0.0.0\n");
			string password = (args.Length > 2) ? args[2] : null;
			Stopwatch uptime = Stopwatch.StartNew();

			UdpClient udp = new UdpClient();
			udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			udp.Client.Bind(new IPEndPoint(IPAddress.Any, NdduManager.DevicePort));
			Console.WriteLine("{0} listening on UDP port {1}", device.MacAddress, NdduManager.DevicePort);
			new Thread(() => { Console.In.ReadToEnd(); udp.Close(); }) { IsBackground = true }.Start();

			for (;;)
			{
				IPEndPoint from = null;
				byte[] received;
				try
				{
					received = udp.Receive(ref from);
				}
				catch (Exception)
				{
					// The socket is closed at the end of the input
					return 0;
				}
				string text = Encoding.UTF8.GetString(received);
				int p = text.IndexOf('\n');
				if (p < 0)
					continue;
				Dictionary<string, string> values = NdduDevice.Parse(text.Substring(p + 1));
				string reply;

				switch (text.Substring(0, p))
				{
					case NdduManager.LookupFrame:
						device.Uptime = (long)uptime.Elapsed.TotalSeconds;
						reply = NdduManager.DeviceFrame + "\n" + device.Announce;
						break;

					case NdduManager.SetupFrame:
						if (NdduDevice.Value(values, "mac") != device.MacAddress)
							continue;
						if ((password != null) && (NdduDevice.Value(values, "password") != password))
						{
							reply = Message(device, 1, "Wrong write password");
							break;
						}
						NdduDevice setup = new NdduDevice(text.Substring(p + 1));
						if (setup.DhcpEnable)
							device.SetDhcpIpConfig();
						else
							device.SetStaticIpConfig(setup.Ipv4Address, setup.Ipv4Mask, setup.Ipv4Gateway, setup.Dns1, setup.Dns2);
						password = NdduDevice.Value(values, "newpassword") ?? password;
						Console.WriteLine("{0} configured: {1}", device.MacAddress, device.DhcpEnable ? "dhcp" : "static " + device.Ipv4Address + "/" + device.Ipv4Mask + " gateway " + device.Ipv4Gateway + " dns " + device.Dns1 + ";" + device.Dns2);
						reply = Message(device, 0, "OK");
						break;

					default:
						continue;
				}

				byte[] frame = Encoding.UTF8.GetBytes(reply);
				udp.Send(frame, frame.Length, from);
			}
		}

		static string Message(NdduDevice device, int code, string text)
		{
			return NdduManager.MessageFrame + "\nmac=" + device.MacAddress + "\ncode=" + code + "\ntext=" + text + "\n";
		}
	}
}
