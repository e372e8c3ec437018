// Stand-in for SpringCard.SpringCore.Direct.PCSC.SCardDirectDevice (a device reached through its PC/SC readers), written
// from its callers.
// Compile-only placeholder (service issue): no PC/SC service is reached yet, so the probe finds no device and the
// device does not open; the PC/SC issue gives it its behaviour.
namespace SpringCard.SpringCore.Direct.PCSC
{
	public partial class SCardDirectDevice : DirectDevice
	{
		public enum ProbeResult
		{
			SCARD_DEVICE_NOT_FOUND,
			SCARD_DEVICE_OK,
			NotFound = SCARD_DEVICE_NOT_FOUND,
			Found = SCARD_DEVICE_OK
		}

		private readonly string[] readerNames;

		public SCardDirectDevice(string readerName) : this(new string[] { readerName })
		{
		}

		public SCardDirectDevice(string[] readerNames) : base(string.Join("|", readerNames))
		{
			this.readerNames = readerNames;
		}

		public ProbeResult Probe()
		{
			return ProbeResult.SCARD_DEVICE_NOT_FOUND;
		}

		public override bool Open()
		{
			return false;
		}

		/* "Vendor Product [Slot] N": the vendor is the first word, the product the words up to the index */
		public static void ExplainReaderName(string readerName, ref string vendorName, ref string productName, ref string slotName, ref string busName)
		{
			string[] words = readerName.Split(' ');
			vendorName = words[0];
			productName = string.Join(" ", words, 1, System.Math.Max(0, words.Length - 2));
			slotName = "";
			busName = "";
		}
	}
}
