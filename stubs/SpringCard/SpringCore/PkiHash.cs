// Stand-in for SpringCard.SpringCore.Direct.PkiHash: the hash algorithms of the SAM AV PKI commands.
namespace SpringCard.SpringCore.Direct
{
	public enum PkiHash : byte
	{
		Sha256 = 0x03
	}
}
