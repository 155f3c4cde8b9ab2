// Stand-in for the analyzer's DecoderMPLogC library: the power event types and the cold ATR event type label,
// which this stand-in sets itself where the library reads it from the analyzer's settings.
using DecodeUtils;

namespace DecoderMPLogC
{
	public class CMPLogType : CEventType
	{
		public enum EMPLogEventType
		{
			POWER_ON,
			POWER_OFF,
		}

		public static string GetEventTypeLabel(EMPLogEventType type)
		{
			return type == EMPLogEventType.POWER_ON ? "Power On" : "Power Off";
		}
	}

	public static class CSettingsWrapper
	{
		public static bool IsLoadedFromSettings;
		public static string EventType_COLD_ATR;

		public static void LoadPropertiesFromSettings()
		{
			EventType_COLD_ATR = "Cold ATR";
			IsLoadedFromSettings = true;
		}
	}
}
