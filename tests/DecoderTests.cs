using System.Collections.Generic;
using System.Linq;
using DecodeUtils;
using DecodeUtils.Events;
using DecoderISO7816_4.Example;
using Xunit;

namespace DecoderISO7816_4.Tests
{
	public class DecoderTests
	{
		/// <summary>
		/// Decodes trace lines as the analyzer does: decoder created, name and options set, Init(), Decode() of the last block
		/// </summary>
		private static List<CEvent> Decode(CDecoderOptions options, params string[] traceLines)
		{
			var decoder = new CDecoderISO7816_4 { DecoderName = "ISO 7816-4 C", DecoderOptions = options };
			decoder.Init();
			return decoder.Decode(TraceReader.ReadBlock(traceLines)).EventList.Cast<CEvent>().ToList();
		}

		[Fact]
		public void SelectAnsweredNormally_GivesCommandAndResponseApdus()
		{
			var events = Decode(null,
				"reader SEND_BYTE 00 A4 04 00 07",
				"reader RECEIVE_BYTE A0 00 00 00 03 10 10",
				"card ACK_FRAME 90 00");

			Assert.Equal(new[] { "Command APDU: Select File", "Response APDU (SW = 90 00)" }, events.Select(evt => evt.ValueNode.Value));
		}
	}
}
