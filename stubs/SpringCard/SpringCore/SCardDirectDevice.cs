// Stand-in for SpringCard.SpringCore.Direct.PCSC.SCardDirectDevice (a device reached through its PC/SC readers), written
// from its callers: the frames go through the control (escape) channel of the first reader.
using SpringCard.LibCs;
using SpringCard.PCSC;

namespace SpringCard.SpringCore.Direct.PCSC
{
	public partial class SCardDirectDevice : DirectDevice
	{
		public enum ProbeResult
		{
			SCARD_DEVICE_OK,
			SCARD_DEVICE_NOT_FOUND,
			Found = SCARD_DEVICE_OK,
			NotFound = SCARD_DEVICE_NOT_FOUND
		}

		private readonly string[] readerNames;
		private SCardChannel channel;

		public SCardDirectDevice(string readerName) : this(new string[] { readerName })
		{
		}

		public SCardDirectDevice(string[] readerNames) : base(string.Join("|", readerNames))
		{
			this.readerNames = readerNames;
		}

		public override bool Open()
		{
			if (channel == null)
			{
				SCardChannel direct = new SCardChannel(readerNames[0]);
				if (!direct.ConnectDirect())
					return false;
				channel = direct;
			}
			return base.Open();
		}

		public override void Close()
		{
			if (channel != null)
			{
				channel.Disconnect();
				channel = null;
			}
			base.Close();
		}

		public override bool Exchange(byte cla, byte[] send, out byte[] recv, ExchangeOptions options)
		{
			recv = null;
			if (channel == null)
				return false;
			RAPDU answer = channel.Control(new CAPDU(BinUtils.Concat(cla, send ?? new byte[0])));
			if (answer == null)
				return false;
			recv = answer.GetBytes();
			return true;
		}

		/* Whether a device answers behind the reader: it must give its serial number */
		public ProbeResult Probe()
		{
			byte[] answer;
			if (Exchange((byte)CLA.CONTROL, new byte[] { 0x01, 0x03 }, out answer, null) && (answer.Length > 1) && (answer[0] == 0x00))
				return ProbeResult.Found;
			return ProbeResult.NotFound;
		}

		/* "Vendor Product [Slot] [(Serial)] [Index]": the vendor is the first word, the slot the word before the serial
		   or the index when the name has 4 words or more, the product the words between them; the bus is "usb" when the
		   name carries a serial number */
		public static void ExplainReaderName(string readerName, ref string vendorName, ref string productName, ref string slotName, ref string busName)
		{
			System.Collections.Generic.List<string> words = new System.Collections.Generic.List<string>(readerName.Split(' '));
			busName = "";
			int index = words.FindIndex(w => w.StartsWith("(") && w.EndsWith(")"));
			if (index >= 0)
			{
				busName = "usb";
				words.RemoveRange(index, words.Count - index);
			}
			else if ((words.Count > 1) && int.TryParse(words[words.Count - 1], out _))
				words.RemoveAt(words.Count - 1);
			vendorName = words[0];
			slotName = (words.Count >= 3) ? words[words.Count - 1] : "";
			productName = string.Join(" ", words.GetRange(1, words.Count - 1 - ((words.Count >= 3) ? 1 : 0)));
		}
	}
}
