// Stand-in for the SAM AV accessor of SpringCard.SpringCore.Direct.DirectDevice (device.SamAv.X): the SAM AV inside
// the simulated reader (Simulator/SimulatedSam.cs).
using System;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Crypto.Parameters;
using SpringCard.LibCs.Crypto;
using SpringCard.SpringCore.Direct.Simulator;

namespace SpringCard.SpringCore.Direct
{
	public partial class DirectDevice
	{
		private SamAvI samAv;

		public SamAvI SamAv
		{
			get
			{
				if (samAv == null)
					samAv = new SamAvI(this);
				return samAv;
			}
		}

		public partial class SamAvI
		{
			/* The host key this library authenticates with */
			private static readonly byte[] HostKey = new byte[16];

			internal readonly DirectDevice device;
			private bool samOpened;
			private bool authenticated;

			internal SamAvI(DirectDevice device)
			{
				this.device = device;
			}

			/* Runs a command on the SAM of an open session (an authenticated one if asked) */
			private bool Run(bool needAuth, Func<SimulatedSamState, bool> action)
			{
				if (!device.Active() || !samOpened || (needAuth && !authenticated))
					return false;
				return SimulatedReader.Use(state => action(state.SamAv));
			}

			private static string HashName(byte hashAlg)
			{
				return (hashAlg == (byte)PkiHash.Sha256) ? "SHA-256" : null;
			}

			public bool Open()
			{
				samOpened = device.Active();
				return samOpened;
			}

			public bool HostAuth()
			{
				authenticated = Run(false, sam => SimulatedSam.HostAuth(sam, HostKey));
				return authenticated;
			}

			public bool Close()
			{
				bool wasOpen = samOpened;
				samOpened = authenticated = false;
				return wasOpen && device.Active();
			}

			public bool FormatAv2()
			{
				return Run(false, sam => { SimulatedSam.FormatAv2(sam); return true; });
			}

			public bool RestoreFactoryDefaults()
			{
				return Run(true, sam => { SimulatedSam.RestoreFactoryDefaults(sam); return true; });
			}

			public bool PkiGenerateHash(byte hashAlg, byte[] message, out byte[] digest)
			{
				byte[] result = null;
				bool ok = (HashName(hashAlg) != null) && Run(true, sam => (result = SimulatedSam.PkiGenerateHash(sam, HashName(hashAlg), message)) != null);
				digest = result;
				return ok;
			}

			public bool PkiGenerateSignature(byte keyIdx, byte hashAlg, byte[] hash, out byte[] signature)
			{
				byte[] result = null;
				bool ok = (HashName(hashAlg) != null) && Run(true, sam => (result = SimulatedSam.PkiGenerateSignature(sam, keyIdx, HashName(hashAlg), hash)) != null);
				signature = result;
				return ok;
			}

			public bool PkiVerifySignature(byte keyIdx, byte hashAlg, byte[] hash, byte[] signature)
			{
				return (HashName(hashAlg) != null) && Run(true, sam => SimulatedSam.PkiVerifySignature(sam, keyIdx, HashName(hashAlg), hash, signature));
			}

			public bool PkiGenRsa(byte keyIdx)
			{
				return Run(true, sam => SimulatedSam.PkiGenRsa(sam, keyIdx));
			}

			public bool PkiGetPublicKey(byte keyIdx, out byte[] der)
			{
				byte[] result = null;
				bool ok = Run(true, sam => (result = SimulatedSam.PkiGetPublicKey(sam, keyIdx)) != null);
				der = result;
				return ok;
			}

			public bool PkiGetPrivateKey(byte keyIdx, out byte[] der)
			{
				byte[] result = null;
				bool ok = Run(true, sam => (result = SimulatedSam.PkiGetPrivateKey(sam, keyIdx)) != null);
				der = result;
				return ok;
			}

			public bool PkiSetPrivateKey(byte keyIdx, RSAPrivateKey key)
			{
				RsaPrivateCrtKeyParameters k = key.Parameters;
				byte[] der = new RsaPrivateKeyStructure(k.Modulus, k.PublicExponent, k.Exponent, k.P, k.Q, k.DP, k.DQ, k.QInv).GetDerEncoded();
				return Run(true, sam => SimulatedSam.PkiSetPrivateKey(sam, keyIdx, der));
			}
		}
	}
}
