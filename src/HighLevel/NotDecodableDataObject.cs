/*
 * Tag-length-value element whose value is shown only as raw bytes: under the tag and length lines
 * it adds a data node that lists each byte in hex.
 */
using DecodeUtils;
using DecodeUtils.Events;

namespace DecoderISO7816_4.HighLevel
{
	public sealed class NotDecodableDataObject : CSimpleDataTaggedObject
	{
		public NotDecodableDataObject() : this(null, null, null, null)
		{}

		public NotDecodableDataObject(CHLDecoder context, byte[] tag, string description, string contentType) : base(context, tag, description, contentType)
		{}

		protected override void Trace(CEventNode evtNode)
		{
			base.Trace(evtNode);
			if (Value == null || Value.Count == 0)
				return;

			// The colon appears for more than one byte or when text exists; e.g. one byte with no
			// text gives "Data (1 byte)".
			var strData = string.Format("Data ({0} byte{1}){2}{3}", Value.Count, Value.Count > 1 ? "s" : "", Value.Count > 1 || ValueString != null ? ": " : "", ValueString);
			var subNode = evtNode.AddChild(strData);

			foreach (var data in Value)
			{
				subNode.AddChild(data.ToString("X2"), new CEventNodeType(CEventNodeType.EEventNodeTypeBase.DATA), 1);
			}
		}

		protected override CDecodableObject GetConcreteInstance()
		{
			return new NotDecodableDataObject();
		}

	}
}
