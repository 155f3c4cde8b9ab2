/*
 * Checks the high-level decoder built on CHLDecoder. APDU events made by CDecoderISO7816_4 from
 * text traces are marked as secure messaging and decoded again into events titled by a matched
 * command. Their node trees show data objects such as tag, length and value. CardDecoder offers
 * one command class for PUT DATA and READ RECORD, a response class for record templates 70, and a
 * default response. Each decodable object lists the objects its data may contain, and
 * GetConcreteInstance returns a new object of its own type. The tests cover TLV parsing,
 * secure-messaging objects by authentication state, RF field resets, filtering and triggering, and
 * deep copies.
 */
using System.Collections.Generic;
using System.Linq;
using DecodeUtils;
using DecodeUtils.Enums;
using DecodeUtils.Events;
using DecoderISO7816_4.HighLevel;
using Xunit;

namespace DecoderISO7816_4.Tests
{
	public class HighLevelTests
	{
		private class CardDecoder : CHLDecoder
		{
			/// <summary>
			/// Counts RfFieldReset calls so that a test can see the base decoder make them.
			/// </summary>
			public int RfFieldResets;

			protected override List<CDecodableObject> GetPossibleDecodableObjects()
			{
				return new List<CDecodableObject> { new CardCommand(this), new TemplateResponse(this), new DefaultResponse(this) };
			}

			protected override void RfFieldReset(CEvent currentResetEvent)
			{
				RfFieldResets++;
			}
		}

		/// <summary>
		/// PUT DATA of a name as text, or READ RECORD
		/// </summary>
		private class CardCommand : CCommand
		{
			public CardCommand(CHLDecoder context) : base(context)
			{}

			/// <summary>
			/// 0xDA is PUT DATA and 0xB2 is READ RECORD(S). Every other INS is left to other
			/// objects.
			/// </summary>
			protected override bool IsMatchingCommand(C7816_4Command cmd)
			{
				return cmd.Instruction == 0xDA || cmd.Instruction == 0xB2;
			}

			protected override void DecodeCommand(C7816_4Command cmd)
			{
				// The title of the command event. Its response is expected with " (Response)"
				// appended.
				Title = cmd.Instruction == 0xDA ? "Put Name" : "Read Record";
			}

			protected override List<CDecodableObject> GetPossibleDecodableObjects()
			{
				// Starts from the context's tagged objects, which include secure-messaging objects
				// after authentication, and adds an untagged Name shown as text. Before
				// authentication, Name takes the whole data field.
				var possibleObjects = Context.GetContextPossibleTaggedObjects();
				possibleObjects.Add(new CSimpleDataObject(Context, "Name", "text"));
				return possibleObjects;
			}

			protected override CDecodableObject GetConcreteInstance()
			{
				return new CardCommand(Context);
			}
		}

		/// <summary>
		/// A record template 70 holding a holder name and a PAN
		/// </summary>
		private class TemplateResponse : CResponse
		{
			public TemplateResponse(CHLDecoder context) : base(context)
			{}

			public override bool IsMatching(object o)
			{
				// The response data must begin with 70. For empty data, FirstOrDefault gives 0, so
				// an empty response does not match.
				return base.IsMatching(o) && C7816_4Response.GetResponseFromEvent((CEvent)o).Data.FirstOrDefault() == 0x70;
			}

			protected override void DecodeResult(C7816_4Response res)
			{}

			protected override List<CDecodableObject> GetPossibleDecodableObjects()
			{
				// Holder name 5F 20 is shown as text, and PAN 5A has no text format. Both sit
				// inside the list object with tag 70.
				var templateObjects = new List<CDecodableObject>
				{
					new NotDecodableDataObject(Context, new byte[] { 0x5F, 0x20 }, "Holder name", "text"),
					new NotDecodableDataObject(Context, new byte[] { 0x5A }, "PAN", null)
				};
				return new List<CDecodableObject> { new CDataObjectList(Context, new byte[] { 0x70 }, "Record template", templateObjects) };
			}

			protected override CDecodableObject GetConcreteInstance()
			{
				return new TemplateResponse(Context);
			}
		}

		/// <summary>
		/// Lc 04 is followed by four bytes that are expected as the text of Name. The leading 5A is
		/// not read as the PAN tag, because the command offers no PAN object.
		/// </summary>
		private static readonly string[] PutName = { "reader SEND_BYTE 00 DA 00 5B", "reader RECEIVE_BYTE Lc:04 5A 6F C3 AB", "card ACK_FRAME 90 00" };

		/// <summary>
		/// Template 70 has length 08 and holds 5F 20 02 41 4E (holder name) and 5A 01 12 (PAN). Its
		/// 10 bytes match P3 0A.
		/// </summary>
		private static readonly string[] ReadRecord = { "reader SEND_BYTE 00 B2 01 0C 0A", "card RECEIVE_BYTE 70 08 5F 20 02 41 4E 5A 01 12", "card ACK_FRAME 90 00" };

		/// <summary>
		/// Decodes trace lines with CDecoderISO7816_4, marks its APDUs as coming from secure messaging, and decodes them with the high-level decoder
		/// </summary>
		private static List<CEvent> Decode(CardDecoder decoder, params string[] traceLines)
		{
			var apdus = DecoderTests.Decode(null, traceLines);
			foreach (var apdu in apdus)
				apdu.EventProtocol = EProtocol.SM;
			var block = new CEventBlock();
			block.EventList.AddRange(apdus);

			// Init runs on every call, so a decoder reused across calls starts clean.
			decoder.Init();
			return decoder.Decode(block).EventList.Cast<CEvent>().ToList();
		}

		private static IEnumerable<string> Traced(CDecodableObject decodableObject)
		{
			// TraceAll writes the object's tree under an empty root, so two traces can be compared
			// as flat lists of lines.
			var node = new CEventNode("");
			decodableObject.TraceAll(node);
			return DecoderTests.Lines(node);
		}

		/// <summary>
		/// Skip(1) drops the event title. In the Read Record response, Nodes[0] is the byte dump
		/// and Nodes[1] is the decoded template, with the tag, length and data of each inner
		/// object.
		/// </summary>
		[Fact]
		public void SmApdus_AreDecodedIntoDataObjectsTitledByTheCommand()
		{
			var events = Decode(new CardDecoder(), PutName.Concat(ReadRecord).ToArray());

			Assert.Equal(new[] { "Put Name", "Put Name (Response)", "Read Record", "Read Record (Response)" }, events.Select(evt => evt.ValueNode.Value));
			Assert.Equal("Bytes|00|DA|00|5B|04|5A|6F|C3|AB|Name (4 bytes) : Zoë|5A|6F|C3|AB", string.Join("|", DecoderTests.Lines(events[0].ValueNode).Skip(1)));
			Assert.Equal("Record template (10 bytes) |Tag = 70|Length = 08 (8 bytes)"
				+ "|Holder name (5 bytes) : AN|Tag = 5F 20|Length = 02 (2 bytes)|Data (2 bytes): AN|41|4E"
				+ "|PAN (3 bytes) |Tag = 5A|Length = 01 (1 byte)|Data (1 byte)|12", string.Join("|", DecoderTests.Lines(events[3].ValueNode.Nodes[1])));
		}

		/// <summary>
		/// 70 06 covers six bytes, and the two left over give Remaining bytes. In 70 03, PAN claims
		/// five bytes but only one follows. 12 34 does not start with 70, so it falls to
		/// DefaultResponse. With a repeated holder-name tag, the expected line is still found.
		/// </summary>
		[Theory]
		[InlineData("70 06 5A 02 12 34 99 99", "Remaining bytes (2 bytes)")]
		[InlineData("70 03 5A 05 12", "PAN (3 bytes) ")]
		[InlineData("12 34", "Data (2 bytes) ")]
		[InlineData("70 0A 5F 20 02 41 4E 5F 20 02 42 4F", "Holder name (5 bytes) : AN")]
		public void ResponseData_IsDecodedIntoTheObjectsItMatches(string responseData, string expected)
		{
			var response = Decode(new CardDecoder(), "card RECEIVE_BYTE " + responseData, "card ACK_FRAME 90 00").Single();

			Assert.Contains(expected, DecoderTests.Lines(response.ValueNode));
		}

		/// <summary>
		/// Data 87 01 01 8E 02 AA BB is all Name (7 bytes) before authentication. After
		/// authentication it splits into objects of 3 bytes (87 01 01) and 4 bytes (8E 02 AA BB).
		/// </summary>
		[Theory]
		[InlineData(CHLDecoder.EAuthenticationState.NotDone, "Name (7 bytes) ")]
		[InlineData(CHLDecoder.EAuthenticationState.AuthenticationDone, "Secure Messaging - Padding-content indicator (3 bytes) |Secure Messaging - Cryptographic checksum (4 bytes) ")]
		public void SecureMessagingObjects_AreOfferedOnlyAfterAuthentication(CHLDecoder.EAuthenticationState state, string expected)
		{
			var decoder = new CardDecoder { AuthenticationState = state };

			var command = Decode(decoder, "reader SEND_BYTE 00 DA 00 5B", "reader RECEIVE_BYTE Lc:07 87 01 01 8E 02 AA BB").Single();

			Assert.StartsWith(expected, string.Join("|", command.ValueNode.Nodes.Skip(1).Select(node => node.Value)));
		}

		[Fact]
		public void HfEvent_ResetsTheRfField()
		{
			var decoder = new CardDecoder();
			decoder.Init();
			var block = new CEventBlock();
			// The event is built directly rather than decoded, and only its type label HF matters.
			block.EventList.Add(new CEvent { EventType = new CEventType { EventType = CEventType.GetTypeBaseLabel(CEventType.EEventTypeBase.HF) }, ValueNode = new CEventNode("HF") });

			decoder.Decode(block);

			Assert.Equal(1, decoder.RfFieldResets);
		}

		/// <summary>
		/// The filter key is the high-level title, while the trigger key is the type label.
		/// Triggering on Response APDU with no window keeps only the responses. Triggering on
		/// Command APDU with one event before and one after keeps all four events.
		/// </summary>
		[Fact]
		public void HighLevelEvents_AreFilteredAndTriggeredLikeTheDecoder()
		{
			var hiding = new CardDecoder { DecoderOptions = new CDecoderOptions() };
			hiding.DecoderOptions.FrameFilter["Put Name"] = false;
			var triggered = new CardDecoder { DecoderOptions = new CDecoderOptions { ActivateTrigger = true, FrameTrigger = "Response APDU", ActivateAfterFrame = true } };
			var triggeredWithBeforeAndAfter = new CardDecoder { DecoderOptions = new CDecoderOptions { ActivateTrigger = true, FrameTrigger = "Command APDU", BeforeFrameTrigger = 1, AfterFrameTrigger = 1, ActivateAfterFrame = true } };

			Assert.Equal(new[] { "Put Name (Response)" }, Decode(hiding, PutName).Select(evt => evt.ValueNode.Value));
			Assert.Equal(new[] { "Put Name (Response)", "Read Record (Response)" }, Decode(triggered, PutName.Concat(ReadRecord).ToArray()).Select(evt => evt.ValueNode.Value));
			Assert.Equal(new[] { "Put Name", "Put Name (Response)", "Read Record", "Read Record (Response)" },
				Decode(triggeredWithBeforeAndAfter, PutName.Concat(ReadRecord).ToArray()).Select(evt => evt.ValueNode.Value));
		}

		[Fact]
		public void DecodedObjects_AreCopiedDeeplyAndFoundByType()
		{
			var decoder = new CardDecoder();
			Decode(decoder, ReadRecord);

			// FindFirstChild searches the decoded tree by type. The copy must hold its own
			// children and Tag arrays, yet trace the same lines as the original.
			var template = decoder.DecodeObject.FindFirstChild(typeof(CDataObjectList));
			var holderName = (NotDecodableDataObject)decoder.DecodeObject.FindFirstChild(typeof(NotDecodableDataObject));
			var copy = template.Clone();
			var copiedHolderName = (NotDecodableDataObject)copy.FindFirstChild(typeof(NotDecodableDataObject));

			Assert.Equal("Holder name", holderName.Description);
			Assert.NotSame(holderName, copiedHolderName);
			Assert.NotSame(holderName.Tag, copiedHolderName.Tag);
			Assert.Equal(Traced(template), Traced(copy));
		}
	}
}
