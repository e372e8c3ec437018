// Stand-in for the AES mutual authentication of SpringCard.SpringCore.Direct.DirectDevice (user or admin key), run
// against the simulated reader.
using System;
using System.Linq;
using System.Security.Cryptography;
using SpringCard.SpringCore.Direct.Simulator;

namespace SpringCard.SpringCore.Direct
{
	public partial class DirectDevice
	{
		internal static byte[] AesCbc(byte[] key, byte[] data, bool encrypt)
		{
			using (Aes aes = Aes.Create())
			{
				aes.Mode = CipherMode.CBC;
				aes.Padding = PaddingMode.None;
				aes.Key = key;
				aes.IV = new byte[16];
				using (ICryptoTransform t = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor())
					return t.TransformFinalBlock(data, 0, data.Length);
			}
		}

		internal static byte[] RotateLeft(byte[] b)
		{
			return b.Skip(1).Concat(b.Take(1)).ToArray();
		}

		/* The device sends E(RndB); the host answers E(RndA || RndB<<8); the device proves itself with E(RndA<<8) */
		public bool AuthenticateAES(KeySelect keySelect, byte[] key)
		{
			if (!opened || (key == null) || (key.Length != 16))
				return false;

			byte[] rndB = AesCbc(key, SimulatedReader.AuthenticateBegin((byte)keySelect), false);
			byte[] rndA = new byte[16];
			using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
				rng.GetBytes(rndA);

			byte[] answer = SimulatedReader.AuthenticateContinue(AesCbc(key, rndA.Concat(RotateLeft(rndB)).ToArray(), true));
			if (answer == null)
				return false;
			return AesCbc(key, answer, false).SequenceEqual(RotateLeft(rndA));
		}
	}
}
