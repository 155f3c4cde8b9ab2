/*
 * Base for card-side responses, matching any event from the card. Decoding parses the response,
 * titles it after the current command, stores itself as the current result and hands the response
 * data bytes to child objects. After the children are decoded, the current command is cleared, so
 * it pairs only with this response.
 */
using DecodeUtils.Events;
using MPModel.Conversions;

namespace DecoderISO7816_4.HighLevel
{
	public abstract class CResponse : CDecodableObject
	{
		protected abstract void DecodeResult(C7816_4Response res);

		#region Properties

		public string Title
		{ get; set; }

		#endregion

		#region Constructor

		protected CResponse(CHLDecoder pcontext) : base(pcontext) { }

		#endregion

		public override bool IsMatching(object o)
		{
			try
			{
				var evt = (CEvent)o;

				return evt.IsCard();
			}
			catch
			{ }
			return false;
		}

		protected override void Trace(CEventNode evtNode)
		{
			evtNode.Value = Title;
		}
		protected C7816_4Response Response
		{ get; set; }

		protected override void Decode(object o)
		{
			var evt = (CEvent)o;

			Response = C7816_4Response.GetResponseFromEvent(evt);

			if (Response == null)
				return;

			// E.g. a command title "Select" gives "Select (Response)"; with no current command,
			// Title is left as it was.
			if (Context.CurrentCommand != null)
				Title = Context.CurrentCommand.Title + " (Response)";

			Context.CurrentResult = this;

			DecodeResult(Response);
		}

		protected override object GetChildToken()
		{
			if (Response != null && Response.Data.Count > 0)
				return Response.Data;

			return null;
		}

		protected override void PostDecode()
		{
			Context.CurrentCommand = null;
		}

	}
}
