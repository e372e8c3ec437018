// Stand-in for SpringCard.SmartReader.Data.TagEvent (a card presented to or removed from a reader), written from its
// callers.
namespace SpringCard.SmartReader.Data
{
	public partial class TagEvent
	{
		public bool IsInsert;
		public bool IsRemove;
		public byte Interface;
		public ushort Protocol;
		public byte Template;
		public byte[] Uid;
		public byte[] Data;
		public bool DataIsText;
		public byte[] Details;
		public bool DetailsIsText;
	}
}
