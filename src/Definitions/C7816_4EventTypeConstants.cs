/*
 * Holds the display labels for command and response APDU events.
 */
using System;

namespace DecoderISO7816_4
{
	class C7816_4EventTypeConstants
		{
		public static String EventType_COMMAND_APDU = "Command APDU";
		public static String EventType_RESPONSE_APDU = "Response APDU";
		}
}
