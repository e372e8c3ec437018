// Stand-in for SpringCard.SmartReader.Data.SmartReaderData (names of the reader's RF interfaces and protocols),
// written from its callers.
// Compile-only placeholder (service issue): the codes are given in hex; the names come with the reader events of the
// WebSocket issue.
namespace SpringCard.SmartReader.Data
{
	public static partial class SmartReaderData
	{
		public static string TranslateInterface(byte value)
		{
			return string.Format("{0:X02}", value);
		}

		public static string TranslateProtocol(ushort value)
		{
			return string.Format("{0:X04}", value);
		}

		public static string TranslateProtocol(byte interfaceValue, ushort protocolValue)
		{
			return TranslateProtocol(protocolValue);
		}
	}
}
