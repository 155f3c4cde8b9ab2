/*
 * Base for tag-length-value elements. The input must start with the tag bytes, the next byte is
 * the length, and up to that many following bytes form the value. Anything after the value is
 * returned as leftover for the parent. Tracing adds tag and length lines under the description
 * line.
 */
using System.Collections.Generic;
using System.Linq;
using DecodeUtils.Events;
using MPModel.Conversions;
using MPModel.Tools.ExtensionMethods;

namespace DecoderISO7816_4.HighLevel
{
	public abstract class CDecodableTaggedObject : CDecodableDataObject
	{
		protected CDecodableTaggedObject(CHLDecoder context, byte[] tag, string description, string contentType) : base(context, description, contentType)
		{
			Tag = tag;
		}

		public byte[] Tag
		{ get; set; }

		public byte Length
		{ get; set; }

		#region CDecodableObject methods

		protected override bool IsMatchingData(List<byte> data)
		{
			// Requires at least the tag plus the length byte; only the tag bytes are compared.
			if (data.Count < Tag.Length + 1)
				return false;

			var isMatched = true;
			for (var i = 0; i < Tag.Length; i++ )
				isMatched &= (data[i] == Tag[i]);

			return isMatched;
		}

		protected override int NbBytes
		{
			get
			{
				if (Value == null && Tag == null)
					return 0;

				// Counts the whole encoding: e.g. a 1-byte tag with 3 value bytes gives 1 + 1 + 3
				// = 5.
				var nb = Tag.Length + 1; //tag + 1 bytes of Length
				if (Value != null)
					nb += Value.Count;

				return nb;
			}
		}

		protected override object GetChildToken()
		{
			return Value;
		}

		protected override void DecodeData()
		{
			// Only one length byte is read, so Length ranges from 0 to 255. E.g. tag {87} and
			// input 87 03 01 02 03 9F give Value 01 02 03 and leftover [9F]. If the input is
			// shorter than declared, Value takes only the bytes present.
			Length = DataToDecode[Tag.Length];
			var tagLengthFrame = Tag.Length + 1;
			
			var nbBytesToDecode = System.Math.Min(Length, DataToDecode.Count-tagLengthFrame);
			Value = DataToDecode.GetRange(tagLengthFrame, nbBytesToDecode);

			var skiped = DataToDecode.Skip(tagLengthFrame + nbBytesToDecode).ToList();
			if (skiped.Count > 0)
				UndecodedObject = skiped;
			else
				UndecodedObject = null;
		}

		protected override void Trace(CEventNode evtNode)
		{
			base.Trace(evtNode);

			var strTag = "Tag = ";
			if (Tag != null && Tag.Length > 0)
				strTag += CHexTools.ConvertBytesToHexStringWithSpaces(Tag);
			else
				strTag += "no tag";

			evtNode.AddChild(new CEventNode(strTag));
			// E.g. Length 3 prints "Length = 03 (3 bytes)".
			evtNode.AddChild(string.Format("Length = {0:X2} ({0} byte{1})", Length, Length > 1 ? "s" : ""));
		}

		#endregion

		public override CDecodableObject Clone()
		{
			var obj = base.Clone();
			if (Tag != null && Tag.Length > 0)
				((CDecodableTaggedObject)obj).Tag = Tag.Clone<byte[]>();
			((CDecodableTaggedObject)obj).Length = Length;
			return obj;
		}
	}
}
