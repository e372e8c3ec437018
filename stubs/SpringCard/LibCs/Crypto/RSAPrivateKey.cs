// Stand-in for SpringCard.LibCs.Crypto.RSAPrivateKey: an RSA private key read from PEM (BouncyCastle does the work).
using System;
using Org.BouncyCastle.Crypto.Parameters;

namespace SpringCard.LibCs.Crypto
{
	public partial class RSAPrivateKey
	{
		internal RsaPrivateCrtKeyParameters Parameters { get; private set; }

		/* Reads a PKCS#1 ("RSA PRIVATE KEY") or PKCS#8 ("PRIVATE KEY") file; null if it holds no RSA private key */
		public static RSAPrivateKey LoadFromPem(string fileName)
		{
			try
			{
				RsaPrivateCrtKeyParameters key = PEM.ReadKey(fileName) as RsaPrivateCrtKeyParameters;
				if (key == null)
					return null;
				return new RSAPrivateKey { Parameters = key };
			}
			catch (Exception)
			{
				return null;
			}
		}
	}
}
