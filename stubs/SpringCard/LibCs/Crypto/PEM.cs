// Stand-in for SpringCard.LibCs.Crypto.PEM: wraps DER data in a PEM block, and reads the key a PEM file holds.
using System;
using System.IO;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;

namespace SpringCard.LibCs.Crypto
{
	public static partial class PEM
	{
		/* Lines are separated by "\n" and the base64 text is cut into lines of 64 characters */
		public static string Create(string label, byte[] der)
		{
			string b64 = Convert.ToBase64String(der);
			StringBuilder sb = new StringBuilder();
			sb.Append("-----BEGIN " + label + "-----\n");
			for (int i = 0; i < b64.Length; i += 64)
				sb.Append(b64.Substring(i, Math.Min(64, b64.Length - i)) + "\n");
			sb.Append("-----END " + label + "-----");
			return sb.ToString();
		}

		/* The key in the file (the private one of a key pair), null when it holds no key; throws when it can't be read */
		internal static AsymmetricKeyParameter ReadKey(string fileName)
		{
			object pem;
			using (TextReader reader = File.OpenText(fileName))
				pem = new PemReader(reader).ReadObject();
			if (pem is AsymmetricCipherKeyPair)
				return ((AsymmetricCipherKeyPair)pem).Private;
			return pem as AsymmetricKeyParameter;
		}
	}
}
