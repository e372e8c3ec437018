// Stand-in for SpringCard.SmartReader.Data.TagEvent (a card presented to or removed from a reader), written from its
// callers.
using SpringCard.SpringCore.Direct;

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

		public static implicit operator TagEvent(DirectDevice.ReaderEvent.ReaderTagEventData e)
		{
			return new TagEvent
			{
				IsInsert = e.IsInsert,
				IsRemove = e.IsRemove,
				Interface = e.Interface,
				Protocol = e.Protocol,
				Template = e.Template,
				Uid = e.Uid,
				Data = e.Data,
				DataIsText = e.DataIsText,
				Details = e.Details,
				DetailsIsText = e.DetailsIsText
			};
		}
	}
}
