using System.Collections.Generic;
using System.Linq;
using DecodeUtils;
using DecodeUtils.Enums;
using DecodeUtils.Events;
using DecoderISO7816_3;
using DecoderISO7816_4;
using Xunit;

namespace DecoderISO7816_4.Tests
{
	public class DecoderTests
	{
		private static CEvent NewEvent(EDirection direction, C7816_3Type.E7816_3Type type, params byte[] bytes)
		{
			var evt = new CEvent { Direction = direction, EventType = new CEventType { EventType = C7816_3Type.Get7816_3TypeLabel(type) } };
			evt.ValueNode = new CEventNode(evt.EventType.EventType);
			evt.WriteData(0, bytes, bytes.Length);
			for (var i = 0; i < bytes.Length; i++)
			{
				evt.ValueNode.AddChild(bytes[i].ToString("X2"), new CEventNodeType(CEventNodeType.EEventNodeTypeBase.VALUE), 1).FirstByteIndex = i;
			}
			return evt;
		}

		[Fact]
		public void SelectAnsweredNormally_GivesCommandAndResponseApdus()
		{
			var decoder = new CDecoderISO7816_4 { DecoderName = "ISO 7816-4 C" };
			decoder.Init();
			var block = new CEventBlock { NumberOfBlock = -1 };
			block.EventList.Add(NewEvent(EDirection.READER_TO_CARD, C7816_3Type.E7816_3Type.SEND_BYTE, 0x00, 0xA4, 0x04, 0x00, 0x07));
			block.EventList.Add(NewEvent(EDirection.READER_TO_CARD, C7816_3Type.E7816_3Type.RECEIVE_BYTE, 0xA0, 0x00, 0x00, 0x00, 0x03, 0x10, 0x10));
			block.EventList.Add(NewEvent(EDirection.CARD_TO_READER, C7816_3Type.E7816_3Type.ACK_FRAME, 0x90, 0x00));

			var events = decoder.Decode(block).EventList.Cast<CEvent>().ToList();

			Assert.Equal(new List<string> { "Command APDU: Select File", "Response APDU (SW = 90 00)" }, events.Select(evt => evt.ValueNode.Value));
		}
	}
}
