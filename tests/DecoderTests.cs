/*
 * Drives CDecoderISO7816_4 with traces written as text lines (direction, event type, bytes), which
 * TraceReader turns into a CEventBlock, and checks the decoded events' titles, node trees and
 * statuses. Every run follows the same order: the decoder is created, its name and options are
 * set, Init() is called, and then Decode() runs on a block. Most checks flatten a node tree with
 * Lines and compare the values joined by "|". Reader SEND_BYTE lines hold a header, and reader
 * RECEIVE_BYTE lines hold command data, where Lc:/Le: mark length bytes. Card lines hold response
 * data, status words and power events, and H: marks historical bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DecodeUtils;
using DecodeUtils.Enums;
using DecodeUtils.Events;
using DecoderISO7816_3;
using DecoderISO7816_4.Example;
using Xunit;

namespace DecoderISO7816_4.Tests
{
	public class DecoderTests
	{
		/// <summary>
		/// The first historical-bytes line when the category byte is 80. The trailing "|" lets a
		/// test append the lines that follow in a joined Lines() result.
		/// </summary>
		private const string CompactTlv = "Status information contained in COMPACT-TLV data object = 80|";

		/// <summary>
		/// Decodes a block as the analyzer does: decoder created, name and options set, Init(), Decode()
		/// </summary>
		private static List<CEvent> Decode(CDecoderOptions options, CEventBlock block)
		{
			// The name "ISO 7816-4 C" selects the contact frame set (see
			// FrameTypes_DependOnContactOrContactlessDecoder). Options may be null, and most tests
			// pass null.
			var decoder = new CDecoderISO7816_4 { DecoderName = "ISO 7816-4 C", DecoderOptions = options };
			// Init must come before Decode, because it clears state left by an earlier run (see
			// Init_ResetsTheDecoderBetweenRuns).
			decoder.Init();
			return decoder.Decode(block).EventList.Cast<CEvent>().ToList();
		}

		/// <summary>
		/// Decodes trace lines as the last block of a trace
		/// </summary>
		internal static List<CEvent> Decode(CDecoderOptions options, params string[] traceLines)
		{
			// Because the block counts as the last one, a command APDU that is still waiting for
			// its answer is emitted at the end (see OpenApdu_IsEmittedOnlyAtTheEndOfTheTrace).
			return Decode(options, TraceReader.ReadBlock(traceLines));
		}

		/// <summary>
		/// The node's value and those of all the nodes under it, depth first
		/// </summary>
		internal static IEnumerable<string> Lines(CEventNode node)
		{
			// A pre-order walk. For a root with children A (which has a child A1) and B, it yields
			// root, A, A1, B, so a whole subtree can be compared as one string.
			return new[] { node.Value }.Concat(node.Nodes.SelectMany(Lines));
		}

		private static string Values(IEnumerable<CEvent> events)
		{
			// Only the top-level title of each event is used, for example "Power On|Power Off|RF
			// Field On".
			return string.Join("|", events.Select(evt => evt.ValueNode.Value));
		}

		/// <summary>
		/// A full exchange: the header's P3 is 07, the reader sends seven data bytes, and the card
		/// answers 90 00. This gives two events: the command, whose first five children are CLA,
		/// INS, P1, P2 and P3, and the response, titled by its status word. The seven bytes match
		/// P3, so there is no length error.
		/// </summary>
		[Fact]
		public void SelectAnsweredNormally_GivesCommandAndResponseApdus()
		{
			var events = Decode(null,
				"reader SEND_BYTE 00 A4 04 00 07",
				"reader RECEIVE_BYTE A0 00 00 00 03 10 10",
				"card ACK_FRAME 90 00");

			Assert.Equal(new[] { "Command APDU: Select File", "Response APDU (SW = 90 00)" }, events.Select(evt => evt.ValueNode.Value));
			Assert.Equal(new[] { "CLA of interindustry commands: 00", "INS = A4: Select File", "P1: 04", "P2: 00", "P3: 07" }, events[0].ValueNode.Nodes.Take(5).Select(node => node.Value));
			Assert.Equal(EErrorCode.NO_ERROR, events[0].Status);
		}

		#region Command APDU

		/// <summary>
		/// 00, 04, 08 and 0C cover the two secure-messaging bits, 03 gives channel 3, and 10 sets
		/// the chaining bit. 60 expects the same text as 08. 80 has bit 8 set and expects the
		/// proprietary-class line. The whole subtree of the CLA node is searched.
		/// </summary>
		[Theory]
		[InlineData("00", "No secure messaging or no indication")]
		[InlineData("04", "Proprietary secure messaging format")]
		[InlineData("08", "Secure messaging, command header not processed")]
		[InlineData("0C", "Secure messaging, command header authenticated")]
		[InlineData("03", "Logical channel number: 3")]
		[InlineData("10", "The command is not the last command of a chain")]
		[InlineData("60", "Secure messaging, command header not processed")]
		[InlineData("80", "CLA of non-interindustry commands: 80")]
		public void Cla_IsDecodedByItsCoding(string cla, string expected)
		{
			var command = Decode(null, "reader SEND_BYTE " + cla + " B0 00 00 02").Single();

			Assert.Contains(expected, Lines(command.ValueNode.Nodes[0]));
		}

		/// <summary>
		/// When the header stops after INS, the title still names a known INS (B2). An unknown INS
		/// gives RFU under CLA 00 and Proprietary Command under CLA 80. Each case expects the
		/// header error.
		/// </summary>
		[Theory]
		[InlineData("00 B2", "Command APDU: Read Record(s)")]
		[InlineData("00 50", "Command APDU: RFU")]
		[InlineData("80 50", "Command APDU: Proprietary Command")]
		public void HeaderWithoutP1P2_NamesTheInstructionElseRfuOrProprietary(string header, string expected)
		{
			var command = Decode(null, "reader SEND_BYTE " + header).Single();

			Assert.Equal(expected, command.ValueNode.Value);
			Assert.Equal(EErrorCode.IN_7816_4_HEADER_APDU_ERROR, command.Status);
		}

		/// <summary>
		/// These headers have P1 and P2 but no P3. Skip(2).Take(2) picks the P1 and P2 nodes after
		/// CLA and INS and searches their subtrees. Worked example: Read Binary 00 B0 01 10 has P1
		/// bit 8 clear, so the offset is 0x0110 = 272. In Get Data CB, P2 1E gives short EF
		/// identifier 30.
		/// </summary>
		[Theory]
		[InlineData("00 A4 08 04", "Selection by path: Select from the MF")]
		[InlineData("00 A4 00 0C", "Response data field requirements: No response data if Le field absent, or proprietary if Le field present")]
		[InlineData("00 70 80 01", "Closes the logical channel numbered in P2")]
		[InlineData("00 B0 01 10", "Offset in the current EF (seven bits in P1, P2): 272")]
		[InlineData("00 B1 00 00", "Current EF")]
		[InlineData("00 B2 02 0C", "Record number in P1: Read record P1")]
		[InlineData("00 DC 01 0A", "Next Record")]
		[InlineData("00 A5 F0 02", "Return the taglist of the current template (DO'5C')(DIR function)")]
		[InlineData("00 CA 00 FF", "Used for obtaining all DOs of the current template")]
		[InlineData("00 CB 00 1E", "Short EF identifier: 30")]
		[InlineData("00 33 02 05", "The reference value shall be within the value range defined by the command")]
		[InlineData("00 CF 00 05", "Data life cycle: Operational state (activated)")]
		[InlineData("00 20 FF 81", "Specific reference data (e.g. DF specific password or key): 1")]
		[InlineData("00 22 F3 01", "Function: RESTORE")]
		[InlineData("00 88 01 00", "Algorithm to use: The reference is known before issuing the command, or the command data field provides it")]
		[InlineData("00 C0 01 01", "RFU")]
		public void P1P2_AreDecodedPerInstructionFamily(string header, string expected)
		{
			var command = Decode(null, "reader SEND_BYTE " + header).Single();

			Assert.Contains(expected, command.ValueNode.Nodes.Skip(2).Take(2).SelectMany(Lines));
		}

		[Fact]
		public void ReaderData_GivesDataNodeAndSelectByNameInAscii()
		{
			// Select by name (P1 04) with 14 bytes of reader data, which equals P3 0E, so the
			// status stays NO_ERROR. The data is expected both as a Data node and as the ASCII
			// name in the title line of the Select node. First() keeps the command and drops the
			// response to 61 1C.
			var command = Decode(null,
				"reader SEND_BYTE 00 A4 04 00 0E",
				"reader RECEIVE_BYTE 31 50 41 59 2E 53 59 53 2E 44 44 46 30 31",
				"card ACK_FRAME 61 1C").First();

			var values = command.ValueNode.Nodes.Select(node => node.Value).ToList();
			Assert.Contains("Data(14 bytes)", values);
			Assert.Contains("Select File: 1PAY.SYS.DDF01", values);
			Assert.Equal(EErrorCode.NO_ERROR, command.Status);
		}

		/// <summary>
		/// Worked values: a short Le of 00 means 256 bytes. An extended Lc of 00 00 02 means 2
		/// bytes. An extended Le of 00 00 means 65536 bytes, and 00 01 00 means 0x0100 = 256 bytes.
		/// Without data, only the Le node is expected.
		/// </summary>
		[Theory]
		[InlineData("Lc:02 01 02 Le:10", "Lc: 02 (2 bytes)|Data(2 bytes)|Le: 10 (16 bytes)")]
		[InlineData("Lc:01 01 Le:00", "Lc: 01 (1 byte)|Data(1 bytes)|Le: 00 (256 bytes)")]
		[InlineData("Lc:00 Lc:00 Lc:02 01 02 Le:00 Le:00", "Lc: 00 00 02 (2 bytes)|Data(2 bytes)|Le: 00 00 (65536 bytes)")]
		[InlineData("Le:00 Le:01 Le:00", "Le: 00 01 00 (256 bytes)")]
		public void LengthBytes_GiveLcAndLeValues(string readerData, string expected)
		{
			// The header has no P3, so Skip(4) starts at the first length node. TakeWhile stops at
			// the raw "Bytes" dump, which follows the decoded fields.
			var command = Decode(null, "reader SEND_BYTE 00 CA 01 02", "reader RECEIVE_BYTE " + readerData, "card ACK_FRAME 90 00").First();

			Assert.Equal(expected, string.Join("|", command.ValueNode.Nodes.Skip(4).TakeWhile(node => node.Value != "Bytes").Select(node => node.Value)));
		}

		#endregion

		#region Response APDU

		/// <summary>
		/// Card RECEIVE_BYTE data and the ACK status word merge into one response event. It holds a
		/// Data node with one child per byte, then the status word and its qualifier, all ahead of
		/// Bytes.
		/// </summary>
		[Fact]
		public void CardDataAndAck_GiveResponseApdu()
		{
			var response = Decode(null, "reader SEND_BYTE 00 B0 00 00 02", "card RECEIVE_BYTE 12 34", "card ACK_FRAME 90 00").Last();

			Assert.Equal("Response APDU (SW = 90 00)", response.ValueNode.Value);
			Assert.Equal(new[] { "Data(2 bytes)", "12", "34", "Status Word = 90 00: Normal processing", "No further qualification" },
				response.ValueNode.Nodes.TakeWhile(node => node.Value != "Bytes").SelectMany(Lines));
		}

		[Fact]
		public void AckWithTransportError_ShowsItsLabel()
		{
			// EventList[1] is the ACK frame. A status set on it before decoding is expected to
			// carry over to the response.
			var block = TraceReader.ReadBlock(new[] { "reader SEND_BYTE 00 B0 00 00 02", "card ACK_FRAME 90 00" });
			((CEvent)block.EventList[1]).Status = EErrorCode.IN_7816_4_APDU_DATA_LENGTH_ERROR;

			var response = Decode(null, block).Last();

			Assert.Equal(EErrorCode.IN_7816_4_APDU_DATA_LENGTH_ERROR, response.Status);
			// With that error, the first child shows "Status Word:" followed by the error label,
			// not the meaning of 90 00.
			Assert.Equal("Status Word: 90 00: APDU data length error", response.ValueNode.Nodes[0].Value);
		}

		/// <summary>
		/// Only an ACK frame is given, with no command. The SW node is found by its node-type
		/// label, and its value and children are joined. 61 10 and 6C 10 read SW2 as a count (0x10
		/// = 16). 12 34 matches no class.
		/// </summary>
		[Theory]
		[InlineData("61 10", "Normal processing|16 data bytes are still available")]
		[InlineData("62 81", "Warning processing|State of non-volatile memory is unchanged|Part of returned data may be corrupted")]
		[InlineData("63 C2", "Warning processing|State of non-volatile memory has changed|Depending on the command: 02")]
		[InlineData("64 01", "Execution error|State of non-volatile memory is unchanged|Immediate response required by the card")]
		[InlineData("65 81", "Execution error|State of non-volatile memory has changed|Memory failure")]
		[InlineData("66 00", "Execution error|Security-related issues")]
		[InlineData("67 02", "Checking error|Wrong length|The value of Lc is not the one expected")]
		[InlineData("68 84", "Checking error|Functions in CLA not supported|Command chaining not supported")]
		[InlineData("69 85", "Checking error|Command not allowed|Conditions of use not satisfied")]
		[InlineData("6A 82", "Checking error|Wrong parameters P1-P2|File or application not found")]
		[InlineData("6C 10", "Checking error|Wrong Le field; SW2 encodes the exact number of available data bytes")]
		[InlineData("6D 00", "Checking error|Instruction code not supported or invalid")]
		[InlineData("12 34", "Unknown Status Word")]
		public void StatusWord_IsDecodedByClassAndDetails(string statusWord, string expected)
		{
			var response = Decode(null, "card ACK_FRAME " + statusWord).Single();

			var statusWordNode = response.ValueNode.Nodes.Single(node => node.EventNodeType.EventNodeType == CNode7816Type.SW_STRING);
			Assert.Equal("Status Word = " + statusWord + ": " + expected, string.Join("|", Lines(statusWordNode)));
		}

		/// <summary>
		/// eventIndex picks the event to check. Lc 03 followed by two data bytes marks the command.
		/// Le 05 followed by three response bytes marks the response. That response is not marked
		/// when SW is 6A 82, when Le is 00, or when the counts agree. A response with no command
		/// before it is not checked.
		/// </summary>
		[Theory]
		[InlineData("reader SEND_BYTE 00 DA 00 01|reader RECEIVE_BYTE Lc:03 01 02|card ACK_FRAME 90 00", 0, EErrorCode.IN_7816_4_APDU_DATA_LENGTH_ERROR)]
		[InlineData("reader SEND_BYTE 00 B0 00 00 05|card RECEIVE_BYTE 01 02 03|card ACK_FRAME 90 00", 1, EErrorCode.IN_7816_4_APDU_DATA_LENGTH_ERROR)]
		[InlineData("reader SEND_BYTE 00 B0 00 00 05|card RECEIVE_BYTE 01 02 03|card ACK_FRAME 6A 82", 1, EErrorCode.NO_ERROR)]
		[InlineData("reader SEND_BYTE 00 B0 00 00 00|card RECEIVE_BYTE 01 02 03|card ACK_FRAME 90 00", 1, EErrorCode.NO_ERROR)]
		[InlineData("reader SEND_BYTE 00 B0 00 00 03|card RECEIVE_BYTE 01 02 03|card ACK_FRAME 90 00", 1, EErrorCode.NO_ERROR)]
		[InlineData("card RECEIVE_BYTE 01 02 03|card ACK_FRAME 90 00", 0, EErrorCode.NO_ERROR)]
		public void DataLength_IsCheckedAgainstLcAndLe(string traceLines, int eventIndex, EErrorCode expected)
		{
			var apdu = Decode(null, traceLines.Split('|'))[eventIndex];

			Assert.Equal(expected, apdu.Status);
			// The title of a marked event ends with the error label. An unmarked title does not.
			Assert.Equal(expected != EErrorCode.NO_ERROR, apdu.ValueNode.Value.EndsWith(" - Error: APDU data length error"));
		}

		#endregion

		#region Power, error and end of trace

		[Fact]
		public void PowerAndRfEvents_ComeOutWithBytesAndHistoricalBytes()
		{
			// RF_ON from the reader gives its own event. Under Bytes, the dump holds the ATR bytes
			// and the H: bytes together. The historical bytes are decoded again under their own
			// node: category 80, then COMPACT-TLV byte 20, which is tag 2 with length 0.
			var events = Decode(null, "card POWER_ON 3B 02 H:80 H:20", "card POWER_OFF", "reader RF_ON");

			Assert.Equal("Power On|Power Off|RF Field On", Values(events));
			Assert.Equal("Bytes|3B|02|80|20|Historical Bytes|" + CompactTlv + "Issuer identification number = 20", string.Join("|", events[0].ValueNode.Nodes.SelectMany(Lines)));
		}

		/// <summary>
		/// Worked COMPACT-TLV examples: 42 is tag 4 with length 2 (80 10). 31 is tag 3 with length
		/// 1 (C0). 73 is tag 7 with length 3 (three function tables). 71 F0 81 05 holds two
		/// objects. Category 00 takes its last three bytes as status (life status 05, SW 90 00) and
		/// shows 12 34 as they are. 81 and C5 give RFU and proprietary.
		/// </summary>
		[Theory]
		[InlineData("80 82 90 00", CompactTlv + "Status Information|Status Word = 90 00: Normal processing|No further qualification")]
		[InlineData("80 42 80 10", CompactTlv + "Initial access data = 42 (Length = 2)|Transparent EF = 80 Command to perform is READ BINARY|16 bytes to read")]
		[InlineData("80 71 F0 81 05", CompactTlv + "Card capabilities = 71|First software function table (selection methods) = F0|Selection by full and partialDF Name, by path, by file identifier|Status Information|Card life status = 05: Operation State (activated)")]
		[InlineData("80 52 AB CD", CompactTlv + "Card issuer's data = 52|AB|CD")]
		[InlineData("80 61 AB", CompactTlv + "Pre-issuing data = 61|AB")]
		[InlineData("80 31 C0", CompactTlv + "Card service data = 31 C0|Application selection by full and partial DF name|DOs available in  by the READ RECORD(S) command (record structure)|Card with Master File")]
		[InlineData("80 73 D6 21 C0", CompactTlv + "Card capabilities = 73|First software function table (selection methods) = D6|Selection by full and partialDF Name, by file identifier|Short EF identifier Supported|Record Identifier Supported"
			+ "|Second software function table (data coding byte) = 21|Behaviour of write functions:Proprietary|Data unit size = 2 quartets|Value 'FF' for the first byte of BER-TLV tag fields: Invalid (used for padding, default value)"
			+ "|Third software function table (command chaining, length fields and logical channels) = C0|Command chaining|Extended Lc and Le fields|No logical channel|Maximum number of logical channels: 1")]
		[InlineData("00 12 34 05 90 00", "Status information shall be present at the end of the historical bytes (not in TLV) = 00|12|34|Status Information|Card life status = 05: Operation State (activated)|Status Word = 90 00: Normal processing|No further qualification")]
		[InlineData("81 01 02", "Reserved for future use = 81|01|02")]
		[InlineData("C5 01", "Proprietary values = C5|01")]
		public void PowerOn_HistoricalBytes_AreDecodedByCategoryAndCompactTlvTag(string historicalBytes, string expected)
		{
			// Each historical byte gets the H: prefix and follows the fixed bytes 3B 00.
			var powerOn = Decode(null, "card POWER_ON 3B 00 " + string.Join(" ", historicalBytes.Split(' ').Select(b => "H:" + b))).Single();

			var historicalBytesNode = powerOn.ValueNode.Nodes.Single(node => node.Value == "Historical Bytes");
			Assert.Equal(expected, string.Join("|", historicalBytesNode.Nodes.SelectMany(Lines)));
		}

		[Fact]
		public void ErrorEvent_IsPassedOnAfterTheOpenApdu()
		{
			// An ERROR that comes between a command and its ACK is emitted in trace order: the
			// command first, then the error, then the response.
			var events = Decode(null, "reader SEND_BYTE 00 B0 00 00 02", "card ERROR", "card ACK_FRAME 90 00");

			Assert.Equal("Command APDU: Read Binary|Error|Response APDU (SW = 90 00)", Values(events));
		}

		[Fact]
		public void OpenApdu_IsEmittedOnlyAtTheEndOfTheTrace()
		{
			// NumberOfBlock 0 marks the block as not the last one, so the unanswered command is
			// held back and nothing is emitted. The helper's last block emits the same command.
			var block = TraceReader.ReadBlock(new[] { "reader SEND_BYTE 00 B0 00 00 02" });
			block.NumberOfBlock = 0;

			Assert.Empty(Decode(null, block));
			Assert.Equal("Command APDU: Read Binary", Decode(null, "reader SEND_BYTE 00 B0 00 00 02").Single().ValueNode.Value);
		}

		#endregion

		#region Options, frame types and runs

		/// <summary>
		/// An entry of false hides events with that type label. Power On has no entry and stays,
		/// and a hidden command or response does not affect the other half of its APDU.
		/// </summary>
		[Theory]
		[InlineData("Command APDU", "Power On|Response APDU (SW = 90 00)")]
		[InlineData("Response APDU", "Power On|Command APDU: Read Binary")]
		public void FrameFilter_HidesEventsOfItsType(string hiddenType, string expected)
		{
			var options = new CDecoderOptions();
			options.FrameFilter[hiddenType] = false;

			var events = Decode(options, "card POWER_ON 3B 00", "reader SEND_BYTE 00 B0 00 00 02", "card RECEIVE_BYTE 01 02", "card ACK_FRAME 90 00");

			Assert.Equal(expected, Values(events));
		}

		[Fact]
		public void Trigger_EmitsTheTriggerAndTheEventsBeforeAndAfterIt()
		{
			// Trigger on Error with one event before and two after. The first Error brings in the
			// 6A 82 response, the Read Record command and its response. The second Error brings in
			// the 6A 83 response, which is not repeated, then Get Response and its response. Power
			// On, Read Binary and the last pair fall outside every window.
			var options = new CDecoderOptions { ActivateTrigger = true, FrameTrigger = "Error", BeforeFrameTrigger = 1, AfterFrameTrigger = 2, ActivateAfterFrame = true };

			var events = Decode(options,
				"card POWER_ON 3B 00",
				"reader SEND_BYTE 00 B0 00 00 02", "card ACK_FRAME 6A 82",
				"card ERROR",
				"reader SEND_BYTE 00 B2 01 0C 02", "card ACK_FRAME 6A 83",
				"card ERROR",
				"reader SEND_BYTE 00 C0 00 00 02", "card ACK_FRAME 6F 00",
				"reader SEND_BYTE 00 CA 00 00 02", "card ACK_FRAME 6D 00");

			Assert.Equal("Response APDU (SW = 6A 82)|Error|Command APDU: Read Record(s)|Response APDU (SW = 6A 83)|Error|Command APDU: Get Response|Response APDU (SW = 6F 00)", Values(events));
		}

		/// <summary>
		/// Reader frames are Command APDU for both names. The card's answer to reset appears as ATS
		/// under "ISO 7816-4 CL" and as Cold ATR under "ISO 7816-4 C".
		/// </summary>
		[Theory]
		[InlineData("ISO 7816-4 CL", "Response APDU|ATS")]
		[InlineData("ISO 7816-4 C", "Response APDU|Cold ATR")]
		public void FrameTypes_DependOnContactOrContactlessDecoder(string decoderName, string expectedCardFrames)
		{
			var decoder = new CDecoderISO7816_4 { DecoderName = decoderName };
			decoder.Init();

			Assert.Equal(new[] { "Command APDU" }, decoder.GetReaderFrames());
			Assert.Equal(expectedCardFrames, string.Join("|", decoder.GetCardFrames()));
		}

		[Fact]
		public void Init_ResetsTheDecoderBetweenRuns()
		{
			// Before and After are 0 and ActivateAfterFrame is unset, so only trigger events are
			// emitted and Power On is dropped.
			var options = new CDecoderOptions { ActivateTrigger = true, FrameTrigger = "Command APDU" };
			var decoder = new CDecoderISO7816_4 { DecoderName = "ISO 7816-4 C", DecoderOptions = options };
			decoder.Init();
			var firstRun = TraceReader.ReadBlock(new[] { "reader SEND_BYTE 00 A4 04 00", "card ACK_FRAME 90 00", "reader SEND_BYTE 00 B0 00 00 02" });
			// The first run is not the last block, so its final Read Binary is still pending when
			// Init is called again.
			firstRun.NumberOfBlock = 0;
			decoder.Decode(firstRun);

			decoder.Init();
			var events = decoder.Decode(TraceReader.ReadBlock(new[] { "card POWER_ON 3B 00", "reader SEND_BYTE 00 C0 00 00 02" })).EventList.Cast<CEvent>();

			// Only the second run's command is expected, so Init must have dropped the pending
			// Read Binary.
			Assert.Equal("Command APDU: Get Response", Values(events));
		}

		#endregion

		#region Reading back

		/// <summary>
		/// The decoded events are read back into APDU fields. Card RECEIVE_BYTE bytes 6F 00 are
		/// response data here, and the status word comes from the ACK frame.
		/// </summary>
		[Fact]
		public void DecodedApdus_AreReadBackAsCommandAndResponse()
		{
			var events = Decode(null, "reader SEND_BYTE 00 A4 08 0C 02", "reader RECEIVE_BYTE 3F 00", "card RECEIVE_BYTE 6F 00", "card ACK_FRAME 90 00");

			var command = C7816_4Command.GetCommandFromEvent(events[0]);
			Assert.Equal(new byte[] { 0x00, 0xA4, 0x08, 0x0C }, new[] { command.Class, command.Instruction, command.Parameter1, command.Parameter2 });
			Assert.Equal(new byte[] { 0x3F, 0x00 }, command.Data);
			var response = C7816_4Response.GetResponseFromEvent(events[1]);
			Assert.Equal(new byte[] { 0x6F, 0x00 }, response.Data);
			Assert.Equal(new byte[] { 0x90, 0x00 }, response.StatusWord);
		}

		/// <summary>
		/// A header with only CLA and INS has no P1 or P2, so reading it back throws
		/// InvalidOperationException.
		/// </summary>
		[Fact]
		public void CommandWithoutP1P2_CannotBeReadBack()
		{
			var command = Decode(null, "reader SEND_BYTE 00 A4").Single();

			Assert.Throws<InvalidOperationException>(() => C7816_4Command.GetCommandFromEvent(command));
		}

		#endregion
	}
}
