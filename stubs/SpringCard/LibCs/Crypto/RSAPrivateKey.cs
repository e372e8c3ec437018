// Stand-in for SpringCard.LibCs.Crypto.RSAPrivateKey: an RSA private key read from PEM (BouncyCastle does the work).
using System;
using System.IO;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;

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
				object pem;
				using (TextReader reader = File.OpenText(fileName))
					pem = new PemReader(reader).ReadObject();
				if (pem is AsymmetricCipherKeyPair)
					pem = ((AsymmetricCipherKeyPair)pem).Private;
				RsaPrivateCrtKeyParameters key = pem as RsaPrivateCrtKeyParameters;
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
