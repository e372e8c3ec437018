// Stand-in for SpringCard.PCSC.SCardReader and SCardChannel (a PC/SC reader and a connection to its card), written
// from their callers. The readers are the simulated PC/SC readers (Simulator/SimulatedPcsc.cs).
using System.Collections.Generic;
using SpringCard.LibCs;
using SpringCard.SpringCore.Direct.Simulator;

namespace SpringCard.PCSC
{
	public partial class SCardReader
	{
		private readonly string readerName;

		public SCardReader(string readerName)
		{
			this.readerName = readerName;
		}

		/* The reader's state (SCARD_STATE_*): unavailable when not listed, in use while a channel of this process holds its card */
		public uint Status
		{
			get
			{
				if (!SimulatedPcsc.ReaderNames().Contains(readerName))
					return SCARD.SCARD_STATE_UNAVAILABLE;
				if (CardAtr == null)
					return SCARD.SCARD_STATE_EMPTY;
				return SCARD.SCARD_STATE_PRESENT | (SCardChannel.InUse(readerName) ? SCARD.SCARD_STATE_INUSE : 0);
			}
		}

		public CardBuffer CardAtr
		{
			get
			{
				byte[] atr = SimulatedPcsc.CardAtr(readerName);
				return (atr != null) ? new CardBuffer(atr) : null;
			}
		}
	}

	public partial class SCardChannel
	{
		/* Reader name -> channels of this process connected to its card */
		private static readonly Dictionary<string, int> cardConnections = new Dictionary<string, int>();

		private bool direct;

		public SCardChannel(string readerName)
		{
			ReaderName = readerName;
		}

		public string ReaderName { get; private set; }
		public uint LastError { get; private set; }
		public string ProtocolAsString { get; private set; }
		public CardBuffer CardAtr { get; private set; }

		internal static bool InUse(string readerName)
		{
			lock (cardConnections)
				return cardConnections.ContainsKey(readerName);
		}

		/* Connects to the card (protocol T=1) */
		public bool Connect()
		{
			if (!Known())
				return false;
			byte[] atr = SimulatedPcsc.CardAtr(ReaderName);
			if (atr == null)
				return Fail(SCARD.SCARD_E_NO_SMARTCARD);
			Release();
			CardAtr = new CardBuffer(atr);
			ProtocolAsString = "T=1";
			Connected = true;
			direct = false;
			lock (cardConnections)
			{
				int count;
				cardConnections.TryGetValue(ReaderName, out count);
				cardConnections[ReaderName] = count + 1;
			}
			return Succeed();
		}

		/* Connects to the reader itself, with or without a card, for control commands */
		public bool ConnectDirect()
		{
			if (!Known())
				return false;
			Release();
			ProtocolAsString = "";
			Connected = true;
			direct = true;
			return Succeed();
		}

		public bool Disconnect()
		{
			if (!Connected)
				return Fail(SCARD.SCARD_E_INVALID_HANDLE);
			Release();
			return Succeed();
		}

		/* The card is reset as the channel leaves it: the simulated card keeps no session, so this is Disconnect */
		public bool DisconnectReset()
		{
			return Disconnect();
		}

		public bool ReconnectReset()
		{
			if (!Connected || direct)
				return Fail(SCARD.SCARD_E_INVALID_HANDLE);
			if (SimulatedPcsc.CardAtr(ReaderName) == null)
				return Fail(SCARD.SCARD_W_REMOVED_CARD);
			return Succeed();
		}

		public RAPDU Transmit(CAPDU capdu)
		{
			if (!Connected || direct)
				return FailApdu(SCARD.SCARD_E_INVALID_HANDLE);
			if (SCARD.UseLogger)
				Logger.Trace("PC/SC {0} < {1}", ReaderName, capdu.AsString(" "));
			byte[] answer = SimulatedPcsc.Transmit(ReaderName, capdu.GetBytes());
			if (answer == null)
				return FailApdu(SCARD.SCARD_W_REMOVED_CARD);
			if (SCARD.UseLogger)
				Logger.Trace("PC/SC {0} > {1}", ReaderName, BinConvert.ToHex(answer));
			Succeed();
			return new RAPDU(answer);
		}

		public RAPDU Control(CAPDU capdu)
		{
			if (!Connected)
				return FailApdu(SCARD.SCARD_E_INVALID_HANDLE);
			byte[] answer = SimulatedPcsc.Control(ReaderName, capdu.GetBytes());
			if (answer == null)
				return FailApdu(SCARD.SCARD_E_NOT_TRANSACTED);
			Succeed();
			return new RAPDU(answer);
		}

		/* The serial number of the reader, through its control channel (Control class, identity 03) */
		public string SerialNumber()
		{
			RAPDU answer = Control(new CAPDU(new byte[] { 0x58, 0x01, 0x03 }));
			if ((answer == null) || (answer.GetBytes().Length < 1) || (answer.GetBytes()[0] != 0x00))
				return null;
			return StrUtils.ToStr_UTF8(answer.GetBytes(), 1);
		}

		public void Dispose()
		{
			Release();
		}

		private bool Known()
		{
			if (SimulatedPcsc.ReaderNames().Contains(ReaderName))
				return true;
			return Fail(SCARD.SCARD_E_UNKNOWN_READER);
		}

		private void Release()
		{
			if (Connected && !direct)
			{
				lock (cardConnections)
				{
					if (--cardConnections[ReaderName] == 0)
						cardConnections.Remove(ReaderName);
				}
			}
			Connected = false;
			CardAtr = null;
		}

		private bool Succeed()
		{
			LastError = SCARD.SCARD_S_SUCCESS;
			return true;
		}

		private bool Fail(uint error)
		{
			LastError = error;
			return false;
		}

		private RAPDU FailApdu(uint error)
		{
			LastError = error;
			return null;
		}
	}
}
