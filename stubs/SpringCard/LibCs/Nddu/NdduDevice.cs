// Stand-in for SpringCard.LibCs.Nddu.NdduDevice (the network device discovery library is not
// available): one network reader as its announce describes it, and the setup frame sent to it.
using System;
using System.Collections.Generic;
using System.Text;

namespace SpringCard.LibCs.Nddu
{
	/// <summary>
	/// The announce is text, one "key=value" a line (mac, type, mode, port, dhcp, ip, mask, gateway,
	/// dns1, dns2, url, uptime); a setup frame carries the same keys for the network settings.
	/// </summary>
	public class NdduDevice
	{
		public string MacAddress;
		public string Type;
		public string Mode;
		public string Port;
		public bool DhcpEnable;
		public string Ipv4Address;
		public string Ipv4Mask;
		public string Ipv4Gateway;
		public string Dns1;
		public string Dns2;
		public string ConfigGotoPage;
		public long Uptime;

		public NdduDevice(string announce)
		{
			Dictionary<string, string> values = Parse(announce);
			MacAddress = Value(values, "mac");
			Type = Value(values, "type");
			Mode = Value(values, "mode");
			Port = Value(values, "port");
			DhcpEnable = Value(values, "dhcp") == "1";
			Ipv4Address = Value(values, "ip");
			Ipv4Mask = Value(values, "mask");
			Ipv4Gateway = Value(values, "gateway");
			Dns1 = Value(values, "dns1");
			Dns2 = Value(values, "dns2");
			ConfigGotoPage = Value(values, "url");
			long.TryParse(Value(values, "uptime"), out Uptime);
		}

		public string Announce
		{
			get
			{
				return Format("mac", MacAddress) + Format("type", Type) + Format("mode", Mode) + Format("port", Port)
					+ NetworkSettings() + Format("url", ConfigGotoPage) + Format("uptime", Uptime.ToString());
			}
		}

		public void SetDhcpIpConfig()
		{
			DhcpEnable = true;
		}

		public void SetStaticIpConfig(string ip, string mask, string gateway, string dns1, string dns2)
		{
			DhcpEnable = false;
			Ipv4Address = ip;
			Ipv4Mask = mask;
			Ipv4Gateway = gateway;
			Dns1 = dns1;
			Dns2 = dns2;
		}

		/// <summary>
		/// The setup frame for this device: its MAC address and network settings, the write password
		/// the device checks and, when not null, the new write password it takes.
		/// </summary>
		public byte[] NetworkConfigMessage(int sequence, string writePassword, string newWritePassword)
		{
			string text = NdduManager.SetupFrame + "\n" + Format("seq", sequence.ToString()) + Format("mac", MacAddress)
				+ Format("password", writePassword) + Format("newpassword", newWritePassword) + NetworkSettings();
			return Encoding.UTF8.GetBytes(text);
		}

		private string NetworkSettings()
		{
			return Format("dhcp", DhcpEnable ? "1" : "0") + Format("ip", Ipv4Address) + Format("mask", Ipv4Mask)
				+ Format("gateway", Ipv4Gateway) + Format("dns1", Dns1) + Format("dns2", Dns2);
		}

		private static string Format(string key, string value)
		{
			return string.IsNullOrEmpty(value) ? "" : key + "=" + value + "\n";
		}

		internal static Dictionary<string, string> Parse(string text)
		{
			Dictionary<string, string> values = new Dictionary<string, string>();
			foreach (string line in text.Split('\n'))
			{
				int p = line.IndexOf('=');
				if (p > 0)
					values[line.Substring(0, p)] = line.Substring(p + 1);
			}
			return values;
		}

		internal static string Value(Dictionary<string, string> values, string key)
		{
			string value;
			return values.TryGetValue(key, out value) ? value : null;
		}
	}
}
