// Stand-in for the ATECC and ATAES secure elements inside the simulated reader: P-256 private keys per slot, their
// public keys and PKCS#10 certificate requests signed with them (BouncyCastle does the cryptography). The operations
// act on a SimulatedAtCryptoState.
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Math.EC;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.Encoders;

namespace SpringCard.SpringCore.Direct.Simulator
{
	internal static class SimulatedAtCrypto
	{
		public const int SlotCount = 16;
		private static readonly ECDomainParameters P256 = new ECDomainParameters(ECNamedCurveTable.GetByName("P-256"));

		/*
		 * The subject of the reader's certificate requests for a mode byte: the high nibble gives the OU
		 * (1 Direct, 2 Messaging, 4 Servers, 5 Clients), the low nibble 1 gives CN=<serial number>.
		 * Null for any other mode.
		 */
		public static string PkiSubject(byte mode, string serialNumber)
		{
			string unit;
			switch (mode >> 4)
			{
				case 0x1: unit = "Direct"; break;
				case 0x2: unit = "Messaging"; break;
				case 0x4: unit = "Servers"; break;
				case 0x5: unit = "Clients"; break;
				default: return null;
			}
			if ((mode & 0x0F) != 0x01)
				return null;
			return "OU=SpringCore " + unit + ",CN=" + serialNumber;
		}

		/* Configures and locks the chip */
		public static void Init(SimulatedAtCryptoState chip)
		{
			chip.Configured = true;
		}

		/* Back to the blank chip: no configuration, no key */
		public static void Blank(SimulatedAtCryptoState chip)
		{
			chip.Configured = false;
			chip.Slots.Clear();
		}

		/* The scalar must lie in [1, n-1]; a null key erases the slot */
		public static bool SetEccPrivateKey(SimulatedAtCryptoState chip, int slot, byte[] key)
		{
			if (!chip.Configured || (slot >= SlotCount))
				return false;
			if (key == null)
			{
				chip.Slots.Remove(slot);
				return true;
			}
			BigInteger d = new BigInteger(1, key);
			if ((key.Length != 32) || (d.SignValue == 0) || (d.CompareTo(P256.N) >= 0))
				return false;
			chip.Slots[slot] = Hex.ToHexString(key);
			return true;
		}

		public static bool GenerateEccPrivateKey(SimulatedAtCryptoState chip, int slot)
		{
			ECKeyPairGenerator generator = new ECKeyPairGenerator();
			generator.Init(new ECKeyGenerationParameters(P256, new SecureRandom()));
			ECPrivateKeyParameters key = (ECPrivateKeyParameters)generator.GenerateKeyPair().Private;
			return SetEccPrivateKey(chip, slot, BigIntegers.AsUnsignedByteArray(32, key.D));
		}

		/* X || Y, 32 bytes each; null if the slot holds no key */
		public static byte[] GetEccPublicKey(SimulatedAtCryptoState chip, int slot)
		{
			ECPrivateKeyParameters key = GetKey(chip, slot);
			if (key == null)
				return null;
			return Arrays.CopyOfRange(PublicPoint(key).GetEncoded(false), 1, 65);
		}

		/* PKCS#10 request in DER for the slot's key pair, signed with ECDSA-SHA256; null if the slot holds no key */
		public static byte[] GetX509Csr(SimulatedAtCryptoState chip, int slot, string subject)
		{
			ECPrivateKeyParameters key = GetKey(chip, slot);
			if (key == null)
				return null;
			ECPublicKeyParameters pub = new ECPublicKeyParameters("EC", PublicPoint(key), ECNamedCurveTable.GetOid("P-256"));
			Pkcs10CertificationRequest csr = new Pkcs10CertificationRequest(new Asn1SignatureFactory("SHA256WITHECDSA", key), new X509Name(subject), pub, null);
			return csr.GetDerEncoded();
		}

		private static ECPoint PublicPoint(ECPrivateKeyParameters key)
		{
			return P256.G.Multiply(key.D).Normalize();
		}

		private static ECPrivateKeyParameters GetKey(SimulatedAtCryptoState chip, int slot)
		{
			string hex;
			if (!chip.Configured || !chip.Slots.TryGetValue(slot, out hex))
				return null;
			return new ECPrivateKeyParameters(new BigInteger(1, Hex.Decode(hex)), P256);
		}
	}
}
