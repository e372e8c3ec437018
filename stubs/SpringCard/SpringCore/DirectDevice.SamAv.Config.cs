// Stand-in for the SAM AV members of SpringCard.SpringCore.Direct.DirectDevice that a configuration file uses
// (device.SamAv.SetKeyEntry / PkiSetPrivateKey): they write into the SAM AV of the simulated reader directly.
using Org.BouncyCastle.Utilities.Encoders;
using SpringCard.SpringCore.Direct.Simulator;

namespace SpringCard.SpringCore.Direct
{
	public partial class DirectDevice
	{
		public partial class SamAvI
		{
			/* plain: the entry crosses to the SAM in plain (the simulated SAM has no bus to protect) */
			public bool SetKeyEntry(byte keyNumber, byte[] entry, bool plain)
			{
				if (!device.Active() || (entry == null) || (entry.Length == 0))
					return false;
				SimulatedReader.Use(state => { state.SamAv.KeyEntries[keyNumber] = Hex.ToHexString(entry); });
				return true;
			}

			/* key: PKCS#1 RSAPrivateKey in DER */
			public bool PkiSetPrivateKey(byte keyIdx, byte[] key)
			{
				return device.Active() && SimulatedReader.Use(state => SimulatedSam.PkiSetPrivateKey(state.SamAv, keyIdx, key));
			}
		}
	}
}
