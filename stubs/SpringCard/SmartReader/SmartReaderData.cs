// Stand-in for SpringCard.SmartReader.Data.SmartReaderData (names of the reader's RF interfaces and protocols),
// written from its callers: the codes the reader's events carry (DirectDevice.Events.cs) get their names, any other
// code is given in hex.
using System.Collections.Generic;

namespace SpringCard.SmartReader.Data
{
	public static partial class SmartReaderData
	{
		private static readonly Dictionary<byte, string> interfaces = new Dictionary<byte, string>
		{
			{ 0x01, "ISO14443-A" }
		};

		private static readonly Dictionary<ushort, string> protocols = new Dictionary<ushort, string>
		{
			{ 0x0001, "ISO14443-4" }
		};

		public static string TranslateInterface(byte value)
		{
			string name;
			return interfaces.TryGetValue(value, out name) ? name : string.Format("{0:X02}", value);
		}

		public static string TranslateProtocol(ushort value)
		{
			string name;
			return protocols.TryGetValue(value, out name) ? name : string.Format("{0:X04}", value);
		}

		/* The protocol codes do not depend on the interface */
		public static string TranslateProtocol(byte interfaceValue, ushort protocolValue)
		{
			return TranslateProtocol(protocolValue);
		}
	}
}
