/*
 * A tagged element (tag bytes, one length byte, value) whose value holds further tagged elements.
 * The candidates given at construction are matched against the value, and each child passes its
 * leftover bytes to the next. Bytes after the value become this element's undecoded remainder for
 * the parent's loop.
 */
using System.Collections.Generic;
using System.Linq;

namespace DecoderISO7816_4.HighLevel
{
	public class CDataObjectList : CDecodableTaggedObject
	{
		#region Constructor
		public CDataObjectList() : base(null,null,null,null)
		{}

		public CDataObjectList(CHLDecoder context, byte[] tag, string description, List<CDecodableObject> possibleTaggedObjects) : base(context, tag, description, null)
		{
			_possibleTaggedObjects = possibleTaggedObjects;
		}
		#endregion

		#region CDecodableObject methods

		protected override List<CDecodableObject> GetPossibleDecodableObjects()
		{
			return _possibleTaggedObjects;
		}

		protected override CDecodableObject GetConcreteInstance()
		{
			return new CDataObjectList();
		}

		//The list decoding continue.
		//The sub children take care of the end of the Value
		protected override object GetChildToken()
		{
			return Value;
		}

		protected override void DecodeData()
		{
			// Length is clamped to the total input size, and the count actually taken is capped
			// again by the bytes after the tag and length byte. E.g. a 1-byte tag, 4 input bytes
			// and length byte 0x10 give Length 4, two bytes taken as Value and nothing left over.
			Length = DataToDecode[Tag.Length];

			if (Length > DataToDecode.Count) //to prevent error (for the moment) 
				Length = (byte)DataToDecode.Count;

			var tagLengthFrame = Tag.Length + 1;
			var nbBytesToDecode = System.Math.Min(Length, DataToDecode.Count - tagLengthFrame);
			Value = DataToDecode.GetRange(tagLengthFrame, nbBytesToDecode);

			var skiped = DataToDecode.Skip(tagLengthFrame + nbBytesToDecode).ToList();

			if (skiped.Count > 0)
				UndecodedObject = skiped;
			else
				UndecodedObject = null;
		}

		#endregion

		#region Fields

		private readonly List<CDecodableObject> _possibleTaggedObjects;

		#endregion
	}
}
