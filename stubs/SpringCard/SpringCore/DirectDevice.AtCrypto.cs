// Stand-in for the ATECC / ATAES accessor of SpringCard.SpringCore.Direct.DirectDevice (device.AtCrypto.X): the
// crypto chips inside the simulated reader (Simulator/SimulatedAtCrypto.cs).
using System;
using SpringCard.SpringCore.Direct.Simulator;

namespace SpringCard.SpringCore.Direct
{
	public partial class DirectDevice
	{
		private AtCryptoI atCrypto;

		public AtCryptoI AtCrypto
		{
			get
			{
				if (atCrypto == null)
					atCrypto = new AtCryptoI(this);
				return atCrypto;
			}
		}

		public partial class AtCryptoI
		{
			public enum Chip
			{
				ECC,
				AES,
				CRYPTO608B
			}

			internal readonly DirectDevice device;

			internal AtCryptoI(DirectDevice device)
			{
				this.device = device;
			}

			/* The ATECC608B is the ECC chip */
			private bool Run(Chip chip, Func<SimulatedAtCryptoState, bool> action)
			{
				if (!device.Active())
					return false;
				return SimulatedReader.Use(state => action((chip == Chip.AES) ? state.AtAes : state.AtEcc));
			}

			public bool Init(Chip chip)
			{
				return Run(chip, c => { SimulatedAtCrypto.Init(c); return true; });
			}

			public bool Blank(Chip chip)
			{
				return Run(chip, c => { SimulatedAtCrypto.Blank(c); return true; });
			}

			/* encrypted: the key crosses the chip's bus encrypted (the simulated chip has no bus) */
			public bool SetEccPrivateKey(byte slot, byte[] key, bool encrypted)
			{
				return Run(Chip.ECC, c => SimulatedAtCrypto.SetEccPrivateKey(c, slot, key));
			}

			public bool GenerateEccPrivateKey(byte slot)
			{
				return Run(Chip.ECC, c => SimulatedAtCrypto.GenerateEccPrivateKey(c, slot));
			}

			/* X || Y, 32 bytes each */
			public bool GetEccPublicKey(byte slot, out byte[] publicKey)
			{
				byte[] result = null;
				bool ok = Run(Chip.ECC, c => (result = SimulatedAtCrypto.GetEccPublicKey(c, slot)) != null);
				publicKey = result;
				return ok;
			}

			/* A PKCS#10 request (DER) for the slot's key, its subject given by the mode (see Control.GetPkiSubject) */
			public bool GetX509Csr(byte slot, byte mode, out byte[] csr)
			{
				byte[] result = null;
				bool ok = device.Active() && SimulatedReader.Use(state =>
				{
					string subject = SimulatedAtCrypto.PkiSubject(mode, state.SerialNumber);
					return (subject != null) && ((result = SimulatedAtCrypto.GetX509Csr(state.AtEcc, slot, subject)) != null);
				});
				csr = result;
				return ok;
			}
		}
	}
}
