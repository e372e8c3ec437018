// Stand-in for SpringCard.LibCs.Crypto.ECC: elliptic-curve keys read from and written to PEM (BouncyCastle does the work).
using System;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Utilities;

namespace SpringCard.LibCs.Crypto
{
	public static partial class ECC
	{
		/* Returns the private scalar on the given curve, or an empty array if the file holds no such key */
		public static byte[] GetPrivateKeyFromPemFile(string fileName, string curveName)
		{
			try
			{
				X9ECParameters curve = ECNamedCurveTable.GetByName(curveName);
				ECPrivateKeyParameters key = PEM.ReadKey(fileName) as ECPrivateKeyParameters;
				if ((curve == null) || (key == null) || !key.Parameters.Equals(new ECDomainParameters(curve)))
					return new byte[0];
				return BigIntegers.AsUnsignedByteArray((curve.Curve.FieldSize + 7) / 8, key.D);
			}
			catch (Exception)
			{
				return new byte[0];
			}
		}

		/* Returns the SubjectPublicKeyInfo of the point in PEM, or null if the point is not on the curve */
		public static string PublicKeyPem(string curveName, byte[] point, bool compressed)
		{
			try
			{
				X9ECParameters curve = ECNamedCurveTable.GetByName(curveName);
				byte[] encoded = curve.Curve.DecodePoint(point).GetEncoded(compressed);
				AlgorithmIdentifier algorithm = new AlgorithmIdentifier(X9ObjectIdentifiers.IdECPublicKey, ECNamedCurveTable.GetOid(curveName));
				return PEM.Create("PUBLIC KEY", new SubjectPublicKeyInfo(algorithm, encoded).GetDerEncoded());
			}
			catch (Exception)
			{
				return null;
			}
		}
	}
}
