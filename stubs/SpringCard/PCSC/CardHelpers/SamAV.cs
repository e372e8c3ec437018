// Stand-in for SpringCard.PCSC.CardHelpers.SamAV: a SAM AV reached through a PC/SC channel, running its PKI commands
// on the simulated SAM (Simulator/SimulatedSam.cs) of the simulated PC/SC reader.
using System;
using SpringCard.SpringCore.Direct.Simulator;

namespace SpringCard.PCSC.CardHelpers
{
	public partial class SamAV
	{
		public enum EPKIHash : byte
		{
			SHA384
		}

		private readonly SCardChannel channel;

		public SamAV(SCardChannel channel)
		{
			this.channel = channel;
		}

		private static string DigestName(EPKIHash hash)
		{
			return (hash == EPKIHash.SHA384) ? "SHA-384" : null;
		}

		/* Runs the command on the SAM of a connected channel */
		private T Run<T>(Func<SimulatedSamState, T> command, T failed)
		{
			if (!channel.Connected)
				return failed;
			return SimulatedPcsc.Sam(channel.ReaderName, command, failed);
		}

		public bool ReadVersion()
		{
			return Run(sam => true, false);
		}

		public bool PKIGenerateHash(EPKIHash hash, byte[] data, out byte[] digest)
		{
			digest = Run(sam => SimulatedSam.PkiGenerateHash(sam, DigestName(hash), data), null);
			return digest != null;
		}

		public bool PKIGenerateSignature(byte keyIdx, EPKIHash hash, byte[] digest, out byte[] signature)
		{
			signature = Run(sam => SimulatedSam.PkiGenerateSignature(sam, keyIdx, DigestName(hash), digest), null);
			return signature != null;
		}

		/* True when the SAM ran the command; its verdict is in valid */
		public bool PKIVerifySignature(byte keyIdx, EPKIHash hash, byte[] digest, byte[] signature, ref bool valid)
		{
			if (signature == null)
				return false;
			bool result = false;
			if (!Run(sam => { result = SimulatedSam.PkiVerifySignature(sam, keyIdx, DigestName(hash), digest, signature); return true; }, false))
				return false;
			valid = result;
			return true;
		}
	}
}
