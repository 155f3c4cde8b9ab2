// Stand-in for the analyzer's DecoderISO14443_3 library: the RF field event type and the ATS event type label.
using DecodeUtils;

namespace DecoderISO14443_3
{
	public class C14443Type : CEventType
	{
		public enum E14443Type
		{
			EVT_RF_ON,
		}

		public static string Get14443TypeLabel(E14443Type type)
		{
			return type == E14443Type.EVT_RF_ON ? "RF Field On" : string.Empty;
		}
	}

	public static class CSettingsWrapper
	{
		public static string EventType_ATS = "ATS";
	}
}
