/*
 * Builds an APDU command from a decoded event by scanning the event's child nodes. The CLA, INS,
 * P1 and P2 nodes hold text of the form "name = hex" and give the four header bytes. Each child of
 * the data node holds one hex byte. The command is returned only when all four header bytes were
 * found; otherwise an exception is thrown.
 */
using System;
using System.Collections.Generic;
using DecoderISO7816_3;
using DecodeUtils.Events;
using System.Globalization;

namespace DecoderISO7816_4
	{
	/// <summary>
	/// The info of the reader to card ISO 7816-4 (APDU Command) transaction we want to include in the event node
	/// </summary>
	[global::System.Serializable]
	public class C7816_4Command
		{
		public Byte Class;
		public Byte Instruction;
		public Byte Parameter1;
		public Byte Parameter2;
		public List<Byte> Data;

		public C7816_4Command()
			{
			// Data starts empty, so a command whose event has no data node still has a non-null,
			// empty list.
			Data = new List<Byte>();
			}

		public static C7816_4Command GetCommandFromEvent(CEvent evt)
			{

			C7816_4Command command = new C7816_4Command();
			Boolean haveClass = false;
			Boolean haveInstruction = false;
			Boolean haveParameter1 = false;
			Boolean haveParameter2 = false;
			// A repeated header node overwrites the earlier value, so the last one wins.
			foreach (var node in evt.ValueNode.Nodes)
				{
				if (node.EventNodeType.EventNodeType == CNode7816Type.CLA_STRING ||
					node.EventNodeType.EventNodeType == CNode7816Type.INS_STRING ||
					node.EventNodeType.EventNodeType == CNode7816Type.P1_STRING ||
					node.EventNodeType.EventNodeType == CNode7816Type.P2_STRING
					)
					{
					// Splitting on either '=' or ':' lets both separators work, e.g. "CLA = 80"
					// gives value "80", which parses to 0x80 (128).
					String[] elements = node.Value.Split('=', ':');
					elements[0].Trim();
					String value = null;
					// With no separator, value stays null, that header's flag stays false, and the
					// method throws at the end.
					if (elements.Length > 1)
						{
						value = elements[1].Trim(); //This is the value in hex, without leading 0x
						}
					if (node.EventNodeType.EventNodeType == CNode7816Type.CLA_STRING && value != null)
						{
						
						// Byte.Parse throws on non-hex text or values above FF, instead of
						// skipping the node.
						command.Class = Byte.Parse(value, NumberStyles.AllowHexSpecifier);
						haveClass = true;
						}
					else
						if (node.EventNodeType.EventNodeType == CNode7816Type.INS_STRING && value != null)
							{
							command.Instruction = Byte.Parse(value, NumberStyles.AllowHexSpecifier);
							haveInstruction = true;
							}
						else
							if (node.EventNodeType.EventNodeType == CNode7816Type.P1_STRING && value != null)
								{
								command.Parameter1 = Byte.Parse(value, NumberStyles.AllowHexSpecifier);
								haveParameter1 = true;
								}
							else
								if (node.EventNodeType.EventNodeType == CNode7816Type.P2_STRING && value != null)
									{
									command.Parameter2 = Byte.Parse(value, NumberStyles.AllowHexSpecifier);
									haveParameter2 = true;
									}
					}
				else
					if (node.EventNodeType.EventNodeType == CNode7816Type.DATA_STRING)
						{
						List<Byte> data = new List<byte>();
						foreach (var childNode in node.Nodes)
							{
							data.Add(Byte.Parse(childNode.Value,NumberStyles.AllowHexSpecifier));
							}
						// A new list replaces Data, so a second data node discards the bytes of
						// the first.
						command.Data = data;
						}
				}
			if (haveClass && haveInstruction && haveParameter1 && haveParameter2)
				return command;
			else
				throw new System.InvalidOperationException("Invalid event");
			}
		}
	}
