// Device stand-in: the authentication session of the simulated reader (which key the host proved it knows) and the
// device side of its ECDH and factory authentications.
using System;
using System.Linq;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Math.EC;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using SpringCard.LibCs;

namespace SpringCard.SpringCore.Direct.Simulator
{
	internal static partial class SimulatedReader
	{
		internal const int NotAuthenticated = -1;
		internal const int FactoryAuthenticated = 0x100;

		/* NotAuthenticated, FactoryAuthenticated, or the KeySelect of the key the host authenticated with */
		internal static int Authenticated = NotAuthenticated;
		private static byte authSelect;
		private static byte[] factoryChallenge;

		internal static readonly X9ECParameters EcdhCurve = ECNamedCurveTable.GetByName("P-256");

		/* Both sides key the mutual authentication with the first 16 bytes of SHA-256 of the shared X coordinate */
		internal static byte[] EcdhSessionKey(ECPoint peer, BigInteger privateKey)
		{
			byte[] x = BigIntegers.AsUnsignedByteArray(32, peer.Multiply(privateKey).Normalize().AffineXCoord.ToBigInteger());
			return BinUtils.Copy(DigestUtilities.CalculateDigest("SHA-256", x), 0, 16);
		}

		/* The host gives its public point; the reader answers its own public point (65 bytes) and E(RndB), then the
		   host goes on with AuthenticateContinue. null when the point is not on the curve */
		internal static byte[] AuthenticateEcdhBegin(byte keySelect, byte[] hostPoint)
		{
			BigInteger d = new BigInteger(Use(state =>
			{
				if (state.EcdhPrivateKey == null)
					state.EcdhPrivateKey = new BigInteger(1, DirectDevice.GetRandom(32)).Mod(EcdhCurve.N.Subtract(BigInteger.One)).Add(BigInteger.One).ToString(16);
				return state.EcdhPrivateKey;
			}), 16);
			Authenticated = NotAuthenticated;
			try
			{
				authKey = EcdhSessionKey(EcdhCurve.Curve.DecodePoint(hostPoint), d);
			}
			catch (ArgumentException)
			{
				return null;
			}
			authSelect = keySelect;
			authRndB = DirectDevice.GetRandom(16);
			return EcdhCurve.G.Multiply(d).Normalize().GetEncoded(false).Concat(DirectDevice.AesCbc(authKey, authRndB, true)).ToArray();
		}

		internal static byte[] FactoryChallenge()
		{
			Authenticated = NotAuthenticated;
			factoryChallenge = DirectDevice.GetRandom(32);
			return factoryChallenge;
		}

		/* The host signs the challenge (SHA-256 with RSA) with the factory key; the reader checks it with the factory
		   public key it was made with (FactoryPublicKey of its state), and refuses when it holds none */
		internal static bool FactoryAuthenticate(byte[] signature)
		{
			bool ok = Read(state =>
			{
				if (state.FactoryPublicKey == null)
					return false;
				ISigner verifier = SignerUtilities.GetSigner("SHA-256withRSA");
				verifier.Init(false, PublicKeyFactory.CreateKey(Convert.FromBase64String(state.FactoryPublicKey)));
				verifier.BlockUpdate(factoryChallenge, 0, factoryChallenge.Length);
				return verifier.VerifySignature(signature);
			});
			if (ok)
				Authenticated = FactoryAuthenticated;
			return ok;
		}
	}
}
