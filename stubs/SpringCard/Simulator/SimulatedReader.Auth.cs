// Device stand-in: the device side of the AES mutual authentication of the simulated reader.
using System.Linq;
using System.Security.Cryptography;
using SpringCard.LibCs;

namespace SpringCard.SpringCore.Direct.Simulator
{
	internal static partial class SimulatedReader
	{
		private static byte[] authKey;
		private static byte[] authRndB;

		internal static byte[] AuthenticateBegin(byte keySelect)
		{
			authKey = BinConvert.HexToBytes(Read(state => (keySelect == (byte)DirectDevice.KeySelect.Admin) ? state.AdminKey : state.UserKey));
			authSelect = keySelect;
			Authenticated = NotAuthenticated;
			authRndB = new byte[16];
			using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
				rng.GetBytes(authRndB);
			return DirectDevice.AesCbc(authKey, authRndB, true);
		}

		/* null when the host did not prove that it knows the key */
		internal static byte[] AuthenticateContinue(byte[] cryptogram)
		{
			byte[] plain = DirectDevice.AesCbc(authKey, cryptogram, false);
			if (!plain.Skip(16).SequenceEqual(DirectDevice.RotateLeft(authRndB)))
				return null;
			Authenticated = authSelect;
			return DirectDevice.AesCbc(authKey, DirectDevice.RotateLeft(plain.Take(16).ToArray()), true);
		}
	}
}
