// Stand-in for the members of SpringCard.SpringCore.Direct.DirectDevice that the factory tool (003) calls: ECDH and
// factory authentication, key change, the authenticity seal (RSA PKCS#1 v1.5 signature, SHA-384, of the subject), and
// the names of the information data and of the registers.
using System;
using System.Linq;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using SpringCard.LibCs;
using SpringCard.LibCs.Crypto;
using SpringCard.SpringCore.Direct.Simulator;

namespace SpringCard.SpringCore.Direct
{
	public partial class DirectDevice
	{
		public static byte[] GetRandom(int count)
		{
			byte[] result = new byte[count];
			using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
				rng.GetBytes(result);
			return result;
		}

		/* Proves the key to the reader with the mutual challenge of AuthenticateAES, on the E(RndB) the reader sent */
		private static bool AnswerChallenge(byte[] key, byte[] encryptedRndB)
		{
			byte[] rndA = GetRandom(16);
			byte[] answer = SimulatedReader.AuthenticateContinue(AesCbc(key, rndA.Concat(RotateLeft(AesCbc(key, encryptedRndB, false))).ToArray(), true));
			return (answer != null) && AesCbc(key, answer, false).SequenceEqual(RotateLeft(rndA));
		}

		/* ECDH on P-256 with the reader's own key pair, which keys the mutual challenge; devicePublicKey, when given, is
		   the reader's point (uncompressed) that the host expects */
		public bool AuthenticateECDH(KeySelect keySelect, byte[] privateKey, byte[] devicePublicKey)
		{
			if (!opened || (privateKey == null) || (privateKey.Length != 32))
				return false;
			BigInteger d = new BigInteger(1, privateKey);
			if ((d.SignValue == 0) || (d.CompareTo(SimulatedReader.EcdhCurve.N) >= 0))
				return false;
			byte[] answer = SimulatedReader.AuthenticateEcdhBegin((byte)keySelect, SimulatedReader.EcdhCurve.G.Multiply(d).Normalize().GetEncoded(false));
			if (answer == null)
				return false;
			byte[] readerPoint = BinUtils.Copy(answer, 0, 65);
			if ((devicePublicKey != null) && !readerPoint.SequenceEqual(devicePublicKey))
				return false;
			return AnswerChallenge(SimulatedReader.EcdhSessionKey(SimulatedReader.EcdhCurve.Curve.DecodePoint(readerPoint), d), BinUtils.Copy(answer, 65, answer.Length - 65));
		}

		/* Signs the reader's challenge (SHA-256 with RSA) with the private key of the PEM file */
		public bool AuthenticateFactory(string keyFileName)
		{
			RSAPrivateKey key = RSAPrivateKey.LoadFromPem(keyFileName);
			if (!opened || (key == null))
				return false;
			ISigner signer = SignerUtilities.GetSigner("SHA-256withRSA");
			signer.Init(true, key.Parameters);
			byte[] challenge = SimulatedReader.FactoryChallenge();
			signer.BlockUpdate(challenge, 0, challenge.Length);
			return SimulatedReader.FactoryAuthenticate(signer.GenerateSignature());
		}

		/* The session must be authenticated with the admin or the factory key, or with the key being changed */
		public bool ChangeKeyAES(KeySelect keySelect, byte[] key)
		{
			int session = SimulatedReader.Authenticated;
			if (!opened || (key == null) || (key.Length != 16))
				return false;
			if ((session != (int)KeySelect.Admin) && (session != SimulatedReader.FactoryAuthenticated) && (session != (int)keySelect))
				return false;
			SimulatedReader.Use(state =>
			{
				if (keySelect == KeySelect.Admin)
					state.AdminKey = BinConvert.ToHex(key);
				else
					state.UserKey = BinConvert.ToHex(key);
			});
			return true;
		}

		public bool ResetAuthentication()
		{
			SimulatedReader.Authenticated = SimulatedReader.NotAuthenticated;
			return opened;
		}

		private static ISigner SealSigner(bool forSigning, ICipherParameters key)
		{
			ISigner signer = SignerUtilities.GetSigner("SHA-384withRSA");
			signer.Init(forSigning, key);
			return signer;
		}

		/* null when the file holds no RSA private key */
		public static byte[] CreateSeal_PrivateFile(string fileName, byte[] subject)
		{
			RSAPrivateKey key = RSAPrivateKey.LoadFromPem(fileName);
			if ((key == null) || (subject == null))
				return null;
			ISigner signer = SealSigner(true, key.Parameters);
			signer.BlockUpdate(subject, 0, subject.Length);
			return signer.GenerateSignature();
		}

		/* The public key that checks the seals of genuine devices is built into the real library and is not available
		   here, so no seal is accepted */
		public static bool IsSealValid(byte[] subject, byte[] signature)
		{
			return false;
		}

		/* false also when the file holds no public key */
		public static bool IsSealValid_PublicFile(string fileName, byte[] subject, byte[] signature)
		{
			try
			{
				AsymmetricKeyParameter key = PEM.ReadKey(fileName);
				if ((key == null) || key.IsPrivate)
					return false;
				ISigner verifier = SealSigner(false, key);
				verifier.BlockUpdate(subject, 0, subject.Length);
				return verifier.VerifySignature(signature);
			}
			catch (Exception)
			{
				return false;
			}
		}

		public partial class GetData
		{
			public partial class BatteryState
			{
				public int Level;
				public int Accumulator;
				public int Current;
				public double Voltage;
				public double Temperature;
			}

			private static readonly string[] IdentityNames = { null, "VendorName", "ProductName", "SerialNumber", "Version", "HardwareReference", "FirmwareName" };

			/* The identity texts (Control 01 <id>) by name; any other id is shown in hex */
			public static void FormatEntry(byte id, byte[] raw, out string type, out string content, out UInt64 value)
			{
				value = 0;
				if ((id > 0) && (id < IdentityNames.Length))
				{
					type = IdentityNames[id];
					content = StrUtils.ToStr_UTF8(raw);
				}
				else
				{
					type = "Data" + BinConvert.ToHex(id);
					content = BinConvert.ToHex(raw);
				}
			}
		}

		/* The name of a register in Configuration.Registers or Statistics.Registers, else its address in hex */
		private static string RegisterName(UInt16 address)
		{
			return Enum.GetName(typeof(Configuration.Registers), address) ?? Enum.GetName(typeof(Statistics.Registers), address) ?? address.ToString("X04");
		}

		public partial class Statistics
		{
			/* The counters of the simulated reader, 4 bytes big-endian */
			public enum Registers : ushort
			{
				RESET_COUNT = 0x0400,
				SHUTDOWN_COUNT = 0x0401,
				APPLY_COUNT = 0x0402
			}

			public static string GetRegisterName(UInt16 address)
			{
				return RegisterName(address);
			}
		}

		public partial class Constants
		{
			public static string GetRegisterName(UInt16 address)
			{
				return RegisterName(address);
			}
		}

		public partial class Configuration
		{
			public static string GetRegisterName(UInt16 address)
			{
				return RegisterName(address);
			}
		}

		public partial class Templates
		{
			public static string GetRegisterName(UInt16 address)
			{
				return RegisterName(address);
			}
		}
	}
}
