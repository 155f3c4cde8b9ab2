/*
 * Decides whether a decoded event passes the frame filter. Any label starting with the command or
 * response APDU label is folded onto that base label, so one filter entry covers its variants. The
 * event is rejected only when the filter holds that label set to false, and labels absent from the
 * filter pass.
 */
using DecodeUtils;
using DecodeUtils.Events;

namespace DecoderISO7816_4
{
	public class CFilterAndTrigger : FilterAndTrigger
	{
		public CFilterAndTrigger(CDecoderOptions option) : base(option) { }

		protected override bool CompareEvenType(CEvent eventBase)
		{
			bool is7816_4Type = true;

			var eventType = eventBase.ValueNode.Value;

			if (eventType.StartsWith(C7816_4Type.Get7816_4TypeLabel(C7816_4Type.E7816_4Type.COMMAND_APDU)))
				eventType = C7816_4Type.Get7816_4TypeLabel(C7816_4Type.E7816_4Type.COMMAND_APDU);
			else if (eventType.StartsWith(C7816_4Type.Get7816_4TypeLabel(C7816_4Type.E7816_4Type.RESPONSE_APDU)))
				eventType = C7816_4Type.Get7816_4TypeLabel(C7816_4Type.E7816_4Type.RESPONSE_APDU);

			//Take in account the ThreeLayer filters
			if (Options.FrameFilter.ContainsKey(eventType) && Options.FrameFilter[eventType] == false)
				is7816_4Type = false;

			return is7816_4Type;
		}
	}
}
