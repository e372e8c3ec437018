// Stand-in for SpringCard.LibCs.SHA256: SHA-256 of a text (UTF-8) and HMAC-SHA256.
using System.Security.Cryptography;
using System.Text;

namespace SpringCard.LibCs
{
	public static partial class SHA256
	{
		public static byte[] Hash(string text)
		{
			using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
				return sha.ComputeHash(Encoding.UTF8.GetBytes(text));
		}

		public static byte[] HMAC(byte[] key, byte[] data)
		{
			using (HMACSHA256 hmac = new HMACSHA256(key))
				return hmac.ComputeHash(data);
		}
	}
}
