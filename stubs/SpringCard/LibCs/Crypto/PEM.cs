// Stand-in for SpringCard.LibCs.Crypto.PEM: wraps DER data in a PEM block.
using System;
using System.Text;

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
	}
}
