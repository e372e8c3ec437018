// Stand-in for SpringCard.PCSC.SCardReader and SCardChannel (a PC/SC reader and a connection to its card), written
// from their callers.
// Compile-only placeholder (service issue): no PC/SC service is reached yet, so every connection fails with
// SCARD_E_NO_SERVICE; the simulated PC/SC reader comes with the PC/SC issue.
namespace SpringCard.PCSC
{
	public partial class SCardReader
	{
		public SCardReader(string readerName)
		{
		}

		public uint Status
		{
			get { return SCARD.SCARD_STATE_UNAVAILABLE; }
		}

		public CardBuffer CardAtr
		{
			get { return null; }
		}
	}

	public partial class SCardChannel
	{
		public SCardChannel(string readerName)
		{
			ReaderName = readerName;
		}

		public string ReaderName { get; private set; }
		public uint LastError { get; private set; }
		public string ProtocolAsString { get; private set; }
		public CardBuffer CardAtr { get; private set; }

		public bool Connect()
		{
			LastError = SCARD.SCARD_E_NO_SERVICE;
			return false;
		}

		public bool ConnectDirect()
		{
			LastError = SCARD.SCARD_E_NO_SERVICE;
			return false;
		}

		public bool Disconnect()
		{
			LastError = SCARD.SCARD_E_NO_SERVICE;
			return false;
		}

		public bool DisconnectReset()
		{
			LastError = SCARD.SCARD_E_NO_SERVICE;
			return false;
		}

		public bool ReconnectReset()
		{
			LastError = SCARD.SCARD_E_NO_SERVICE;
			return false;
		}

		public RAPDU Transmit(CAPDU capdu)
		{
			LastError = SCARD.SCARD_E_NO_SERVICE;
			return null;
		}

		public RAPDU Control(CAPDU capdu)
		{
			LastError = SCARD.SCARD_E_NO_SERVICE;
			return null;
		}

		public string SerialNumber()
		{
			return null;
		}

		public void Dispose()
		{
		}
	}
}
