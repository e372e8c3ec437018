// Stand-in for SpringCard.LibCs.MD5: an MD5 digest computed over successive updates.
namespace SpringCard.LibCs
{
	public partial class MD5
	{
		private readonly System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();

		/* null adds nothing */
		public void Update(byte[] data)
		{
			if (data != null)
				md5.TransformBlock(data, 0, data.Length, null, 0);
		}

		public byte[] Final()
		{
			md5.TransformFinalBlock(new byte[0], 0, 0);
			return md5.Hash;
		}
	}
}
