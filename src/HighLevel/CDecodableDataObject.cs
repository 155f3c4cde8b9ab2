/*
 * Base for byte-oriented elements. DecodeAll passes a byte list, the subclass's DecodeData splits
 * it into Value and leftover, and when ContentType is set the context turns Value into readable
 * text. Tracing prints the description, byte count and that text, and marks an element with no
 * value as "No data".
 */
using System.Collections.Generic;
using DecodeUtils.Events;

namespace DecoderISO7816_4.HighLevel
{
	public abstract class CDecodableDataObject : CDecodableObject
	{
		#region Fields

		protected List<byte> Value;
		protected string ValueString;
		public string Description;
		public string ContentType;

		#endregion

		#region Abstract methods

		protected abstract void DecodeData();

		protected abstract bool IsMatchingData(List<byte> data);

		#endregion

		#region Constructors

		protected CDecodableDataObject(CHLDecoder context, string description, string contentType) : base(context)
		{
			Value = new List<byte>();
			Description = description;
			ContentType = contentType;
		}

		#endregion

		protected List<byte> DataToDecode
		{ get; set; }

		#region CDecodableObject methods

		protected override void Decode(object o)
		{
			DataToDecode = (List<byte>)o;

			DecodeData();

			// Content decoding is skipped for an empty Value, so ValueString stays null and the
			// trace omits the colon part.
			if (ContentType != null && Value != null && Value.Count > 0)
			{
				ValueString = Context.DecodeContent(ContentType, Value);
			}

		}

		public override bool IsMatching(object data)
		{
			return IsMatchingData((List<byte>)data);
		}

		protected override void Trace(CEventNode evtNode)
		{
			if (Value == null)
				return;

			// E.g. Description "Name", 3 bytes and text "ABC" give "Name (3 bytes) : ABC"; a
			// single byte drops the plural "s".
			evtNode.Value = string.Format("{0} ({1} byte{2}) {3}", Description, NbBytes, NbBytes > 1 ? "s" : "", ValueString != null ? ": " + ValueString : "");
		}

		protected virtual int NbBytes
		{
			get
			{
				if (Value == null)

					return 0;

				return Value.Count;
			}
		}

		protected override void TraceChilds(CEventNode evtNode)
		{
			base.TraceChilds(evtNode);
			if (Value == null || Value.Count == 0)
				evtNode.AddChild("No data");
		}

		#endregion

		public override CDecodableObject Clone()
		{
			var obj = base.Clone();
			// An empty Value is not copied, which leaves the new instance with the empty list its
			// constructor created.
			if (Value != null && Value.Count > 0)
				((CDecodableDataObject)obj).Value = new List<byte>(Value);
			((CDecodableDataObject)obj).ValueString = ValueString;
			((CDecodableDataObject)obj).Description = Description;
			((CDecodableDataObject)obj).ContentType = ContentType;
			return obj;
		}
	}
}
