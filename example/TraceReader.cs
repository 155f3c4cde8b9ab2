/*
 * Turns text trace lines into a CEventBlock, skipping blank lines and lines starting with '#'.
 * Every other line becomes a CEvent whose direction, type label, raw bytes and child nodes come
 * from its whitespace-separated fields. GetTypeLabel maps the type field to a label by trying ISO
 * 7816-3 types, then MPLog types, then RF_ON and ERROR. Each byte is written into the event at its
 * position and gets a child node pointing back to that index. Consecutive H: bytes are grouped
 * under one Historical Bytes node.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DecodeUtils;
using DecodeUtils.Enums;
using DecodeUtils.Events;
using DecoderISO14443_3;
using DecoderISO7816_3;
using DecoderMPLogC;

namespace DecoderISO7816_4.Example
{
	/// <summary>
	/// Reads a trace of ISO 7816-3 events, one a line: "reader|card TYPE BYTE...", into the events that the analyzer hands on.
	/// A byte is two hex digits; "Lc:XX" and "Le:XX" mark the length bytes, a run of "H:XX" the historical bytes.
	/// </summary>
	public static class TraceReader
	{
		public static CEventBlock ReadBlock(IEnumerable<string> lines)
		{
			var block = new CEventBlock { NumberOfBlock = -1 };
			foreach (var line in lines)
			{
				if (line.Trim().Length > 0 && !line.TrimStart().StartsWith("#"))
					block.EventList.Add(ReadEvent(line));
			}
			return block;
		}

		public static CEvent ReadEvent(string line)
		{
			// A null separator splits on any whitespace, and RemoveEmptyEntries drops the gaps
			// that runs of spaces would leave.
			var fields = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
			// Any first field other than "card" gives READER_TO_CARD.
			var evt = new CEvent
			{
				Direction = fields[0] == "card" ? EDirection.CARD_TO_READER : EDirection.READER_TO_CARD,
				EventType = new CEventType { EventType = GetTypeLabel(fields[1]) }
			};
			evt.ValueNode = new CEventNode(evt.EventType.EventType);

			CEventNode historicalBytesNode = null;
			// Fields from the third onward are bytes, indexed from zero, so "card TYPE 90 00"
			// writes 90 at index 0 and 00 at index 1.
			for (var index = 0; index < fields.Length - 2; index++)
			{
				var parts = fields[index + 2].Split(':');
				// For "Lc:05" the marker is "Lc" and the value is hex 05. A plain "A4" has an
				// empty marker.
				var marker = parts.Length > 1 ? parts[0] : string.Empty;
				var value = byte.Parse(parts[parts.Length - 1], NumberStyles.AllowHexSpecifier);
				evt.WriteData(index, new[] { value }, 1);

				CEventNode node;
				if (marker == "H")
				{
					// The first H byte of a run creates the group node and gives it that byte's
					// index.
					if (historicalBytesNode == null)
					{
						historicalBytesNode = evt.ValueNode.AddChild("Historical Bytes", new CEventNodeType(CEventNodeType.EEventNodeTypeBase.COMMENT), 0);
						historicalBytesNode.FirstByteIndex = index;
					}
					node = historicalBytesNode.AddChild(value.ToString("X2"), new CEventNodeType(CEventNodeType.EEventNodeTypeBase.VALUE), 1);
				}
				else
				{
					// Any other byte ends the run, so a later H byte opens a new Historical Bytes
					// node.
					historicalBytesNode = null;
					// A marker other than Lc or Le, such as "X:01", falls back to a plain value
					// node.
					var nodeType = marker == "Lc" ? new CNode7816Type(CNode7816Type.EEventNodeType7816.LC_FIELD)
						: marker == "Le" ? new CNode7816Type(CNode7816Type.EEventNodeType7816.LC_FIELD_2)
						: new CEventNodeType(CEventNodeType.EEventNodeTypeBase.VALUE);
					node = evt.ValueNode.AddChild(value.ToString("X2"), nodeType, 1);
				}
				// Every byte node, grouped or not, records its own index into the event data.
				node.FirstByteIndex = index;
			}
			return evt;
		}

		private static string GetTypeLabel(string type)
		{
			// A name valid as an ISO 7816-3 type wins over an MPLog type of the same name.
			// Enum.TryParse also accepts numeric strings.
			if (Enum.TryParse(type, out C7816_3Type.E7816_3Type type7816_3))
				return C7816_3Type.Get7816_3TypeLabel(type7816_3);
			if (Enum.TryParse(type, out CMPLogType.EMPLogEventType typeMPLog))
				return CMPLogType.GetEventTypeLabel(typeMPLog);
			if (type == "RF_ON")
				return C14443Type.Get14443TypeLabel(C14443Type.E14443Type.EVT_RF_ON);
			if (type == "ERROR")
				return CEventType.GetTypeBaseLabel(CEventType.EEventTypeBase.ERROR);
			// One unknown type aborts reading the whole trace.
			throw new FormatException("Unknown event type: " + type);
		}
	}
}
