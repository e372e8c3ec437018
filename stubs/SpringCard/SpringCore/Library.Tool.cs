// Stand-in for SpringCard.SpringCore.Direct.Library.SelfTest: checks the cryptography the library relies on against
// known answers (FIPS 180-2 SHA-256 "abc", RFC 4231 HMAC-SHA256 case 2, FIPS 197 AES-128), with no device.
using System.Linq;
using System.Text;
using SpringCard.LibCs;

namespace SpringCard.SpringCore.Direct
{
	public static partial class Library
	{
		public static bool SelfTest()
		{
			if (BinConvert.ToHex(SHA256.Hash("abc")) != "BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD")
				return false;
			if (BinConvert.ToHex(SHA256.HMAC(Encoding.ASCII.GetBytes("Jefe"), Encoding.ASCII.GetBytes("what do ya want for nothing?"))) != "5BDCC146BF60754E6A042426089575C75A003F089D2739839DEC58B964EC3843")
				return false;
			byte[] key = BinConvert.HexToBytes("000102030405060708090A0B0C0D0E0F");
			byte[] plain = BinConvert.HexToBytes("00112233445566778899AABBCCDDEEFF");
			byte[] cipher = DirectDevice.AesCbc(key, plain, true);
			return (BinConvert.ToHex(cipher) == "69C4E0D86A7B0430D8CDB78070B4C55A") && DirectDevice.AesCbc(key, cipher, false).SequenceEqual(plain);
		}
	}
}
