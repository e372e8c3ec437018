// Stand-in for the SAM AV secure element inside the simulated reader: its key entries and RSA key pairs, and the
// hash, signature and key operations it runs on them (BouncyCastle does the cryptography). The operations act on a
// SimulatedSamState so that any simulated reader holding one can use them.
using System;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.X509;

namespace SpringCard.SpringCore.Direct.Simulator
{
	internal static class SimulatedSam
	{
		public const int RsaKeyCount = 4;
		public const int RsaKeyBits = 2048;
		/* The host key of a SAM out of the factory */
		public static readonly byte[] FactoryHostKey = new byte[16];

		public static bool HostAuth(SimulatedSamState sam, byte[] hostKey)
		{
			string entry;
			byte[] samKey = sam.KeyEntries.TryGetValue(0, out entry) ? Hex.Decode(entry) : FactoryHostKey;
			return Arrays.AreEqual(samKey, hostKey);
		}

		public static void FormatAv2(SimulatedSamState sam)
		{
			sam.Av2 = true;
		}

		public static void RestoreFactoryDefaults(SimulatedSamState sam)
		{
			sam.Av2 = false;
			sam.KeyEntries.Clear();
			sam.RsaKeys.Clear();
		}

		/* hashAlgorithm is a digest name such as "SHA-256" or "SHA-384"; null when the SAM cannot do it */
		public static byte[] PkiGenerateHash(SimulatedSamState sam, string hashAlgorithm, byte[] message)
		{
			if (!sam.Av2)
				return null;
			return DigestUtilities.CalculateDigest(hashAlgorithm, message);
		}

		/* RSASSA-PKCS1-v1_5 (PKCS#1 v2.1) over a digest computed beforehand; null if the entry holds no key */
		public static byte[] PkiGenerateSignature(SimulatedSamState sam, int keyIdx, string hashAlgorithm, byte[] hash)
		{
			RsaPrivateCrtKeyParameters key = GetKey(sam, keyIdx);
			if ((key == null) || (hash.Length != DigestUtilities.GetDigest(hashAlgorithm).GetDigestSize()))
				return null;
			RsaDigestSigner signer = new RsaDigestSigner(new NullDigest(), DigestUtilities.GetObjectIdentifier(hashAlgorithm));
			signer.Init(true, key);
			signer.BlockUpdate(hash, 0, hash.Length);
			return signer.GenerateSignature();
		}

		public static bool PkiVerifySignature(SimulatedSamState sam, int keyIdx, string hashAlgorithm, byte[] hash, byte[] signature)
		{
			RsaPrivateCrtKeyParameters key = GetKey(sam, keyIdx);
			if (key == null)
				return false;
			RsaDigestSigner signer = new RsaDigestSigner(new NullDigest(), DigestUtilities.GetObjectIdentifier(hashAlgorithm));
			signer.Init(false, new RsaKeyParameters(false, key.Modulus, key.PublicExponent));
			signer.BlockUpdate(hash, 0, hash.Length);
			return signer.VerifySignature(signature);
		}

		public static bool PkiGenRsa(SimulatedSamState sam, int keyIdx)
		{
			if (!sam.Av2 || (keyIdx >= RsaKeyCount))
				return false;
			RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
			generator.Init(new RsaKeyGenerationParameters(BigInteger.ValueOf(65537), new SecureRandom(), RsaKeyBits, 100));
			RsaPrivateCrtKeyParameters k = (RsaPrivateCrtKeyParameters)generator.GenerateKeyPair().Private;
			sam.RsaKeys[keyIdx] = Convert.ToBase64String(new RsaPrivateKeyStructure(k.Modulus, k.PublicExponent, k.Exponent, k.P, k.Q, k.DP, k.DQ, k.QInv).GetDerEncoded());
			return true;
		}

		/* PKCS#1 RSAPrivateKey in DER */
		public static bool PkiSetPrivateKey(SimulatedSamState sam, int keyIdx, byte[] der)
		{
			if (!sam.Av2 || (keyIdx >= RsaKeyCount))
				return false;
			try
			{
				sam.RsaKeys[keyIdx] = Convert.ToBase64String(RsaPrivateKeyStructure.GetInstance(der).GetDerEncoded());
			}
			catch (Exception)
			{
				return false;
			}
			return true;
		}

		/* SubjectPublicKeyInfo in DER; null if the entry holds no key */
		public static byte[] PkiGetPublicKey(SimulatedSamState sam, int keyIdx)
		{
			RsaPrivateCrtKeyParameters key = GetKey(sam, keyIdx);
			if (key == null)
				return null;
			return SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(new RsaKeyParameters(false, key.Modulus, key.PublicExponent)).GetDerEncoded();
		}

		/* PKCS#1 RSAPrivateKey in DER; null if the entry holds no key */
		public static byte[] PkiGetPrivateKey(SimulatedSamState sam, int keyIdx)
		{
			string entry;
			if (!sam.Av2 || !sam.RsaKeys.TryGetValue(keyIdx, out entry))
				return null;
			return Convert.FromBase64String(entry);
		}

		private static RsaPrivateCrtKeyParameters GetKey(SimulatedSamState sam, int keyIdx)
		{
			byte[] der = PkiGetPrivateKey(sam, keyIdx);
			if (der == null)
				return null;
			RsaPrivateKeyStructure s = RsaPrivateKeyStructure.GetInstance(der);
			return new RsaPrivateCrtKeyParameters(s.Modulus, s.PublicExponent, s.PrivateExponent, s.Prime1, s.Prime2, s.Exponent1, s.Exponent2, s.Coefficient);
		}
	}
}
