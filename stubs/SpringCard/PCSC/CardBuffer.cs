// Stand-in for SpringCard.PCSC.CardBuffer, CAPDU and RAPDU (byte buffers exchanged with a card), written from their
// callers.
using SpringCard.LibCs;

namespace SpringCard.PCSC
{
	public partial class CardBuffer
	{
		protected byte[] bytes;

		public CardBuffer(byte[] bytes)
		{
			this.bytes = bytes ?? new byte[0];
		}

		public CardBuffer(string hex) : this(BinConvert.HexToBytes(hex))
		{
		}

		public byte[] GetBytes()
		{
			return bytes;
		}

		public string AsString(string separator)
		{
			string[] parts = new string[bytes.Length];
			for (int i = 0; i < bytes.Length; i++)
				parts[i] = BinConvert.ToHex(bytes[i]);
			return string.Join(separator, parts);
		}

		public override string ToString()
		{
			return AsString("");
		}
	}

	public partial class CAPDU : CardBuffer
	{
		public CAPDU(byte[] bytes) : base(bytes)
		{
		}

		public CAPDU(string hex) : base(hex)
		{
		}
	}

	public partial class RAPDU : CardBuffer
	{
		public RAPDU(byte[] bytes) : base(bytes)
		{
		}
	}
}
