/*
 * Fallback response with no decoding of its own. Its data bytes go to a single CSimpleDataObject,
 * which consumes them all and shows them as hex.
 */
using System.Collections.Generic;

namespace DecoderISO7816_4.HighLevel
{
	public class DefaultResponse : CResponse
	{
		public DefaultResponse() : base(null)
		{}

		public DefaultResponse(CHLDecoder pctx) : base(pctx)
		{}

		protected override void DecodeResult(C7816_4Response res)
		{
		}

		protected override List<CDecodableObject> GetPossibleDecodableObjects()
		{
			return new List<CDecodableObject>
			{
				new CSimpleDataObject(Context)
			};
		}

		protected override CDecodableObject GetConcreteInstance()
		{
			return new DefaultResponse();
		}
	}
}
