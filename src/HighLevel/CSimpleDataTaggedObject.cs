/*
 * Tag-length-value element with no candidate children, so DecodeAll stops after reading its tag,
 * length and value and leaves the value undecoded.
 */
using System.Collections.Generic;

namespace DecoderISO7816_4.HighLevel
{

	public abstract class CSimpleDataTaggedObject : CDecodableTaggedObject
	{
		#region Constructors

		protected CSimpleDataTaggedObject(CHLDecoder context, byte[] tag, string description, string contentType) : base(context, tag, description, contentType)
		{}

		#endregion

		protected CSimpleDataTaggedObject() : base(null, null, null, null) { }

		protected override List<CDecodableObject> GetPossibleDecodableObjects()
		{
			return new List<CDecodableObject>();
		}
	}
}
