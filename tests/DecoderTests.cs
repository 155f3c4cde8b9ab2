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

		/// <summary>
		/// The node's value and those of all the nodes under it, depth first
		/// </summary>
		internal static IEnumerable<string> Lines(CEventNode node)
		{
			return new[] { node.Value }.Concat(node.Nodes.SelectMany(Lines));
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

		private const string CompactTlv = "Status information contained in COMPACT-TLV data object = 80|";

		[Theory]
		[InlineData("80 82 90 00", CompactTlv + "Status Information|Status Word = 90 00: Normal processing|No further qualification")]
		[InlineData("80 42 80 10", CompactTlv + "Initial access data = 42 (Length = 2)|Transparent EF = 80 Command to perform is READ BINARY|16 bytes to read")]
		[InlineData("80 71 F0 81 05", CompactTlv + "Card capabilities = 71|First software function table (selection methods) = F0|Selection by full and partialDF Name, by path, by file identifier|Status Information|Card life status = 05: Operation State (activated)")]
		[InlineData("80 52 AB CD", CompactTlv + "Card issuer's data = 52|AB|CD")]
		[InlineData("80 61 AB", CompactTlv + "Pre-issuing data = 61|AB")]
		public void PowerOn_HistoricalBytes_AreDecodedByCategoryAndCompactTlvTag(string historicalBytes, string expected)
		{
			var powerOn = Decode(null, "card POWER_ON 3B 00 " + string.Join(" ", historicalBytes.Split(' ').Select(b => "H:" + b))).Single();

			var historicalBytesNode = powerOn.ValueNode.Nodes.Single(node => node.Value == "Historical Bytes");
			Assert.Equal(expected, string.Join("|", historicalBytesNode.Nodes.SelectMany(Lines)));
		}
	}
}
