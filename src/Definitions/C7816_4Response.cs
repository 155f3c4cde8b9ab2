using System;
using System.Collections.Generic;
using DecoderISO7816_3;
using DecodeUtils.Events;
using System.Globalization;

namespace DecoderISO7816_4
	{
	/// <summary>
	/// The info of the card to reader ISO 7816-4 (APDU Response) transaction we want to include in the event node
	/// </summary>
	[global::System.Serializable]
	public class C7816_4Response
		{
		public Byte[] StatusWord;
		public List<Byte> Data;

		public C7816_4Response()
			{
			Data = new List<Byte>();
			StatusWord = new Byte[2];
			}

		/// <summary>
		/// Never throws for missing parts: with no status word node the status word stays 00 00.
		/// </summary>
		public static C7816_4Response GetResponseFromEvent(CEvent evt)
			{
			C7816_4Response response = new C7816_4Response();
			foreach (var node in evt.ValueNode.Nodes)
				{
				if (node.EventNodeType.EventNodeType == CNode7816Type.DATA_STRING)
					{
					foreach (var childNode in node.Nodes)
						{
						// Several data nodes are appended in order, unlike command parsing where
						// the last one wins.
						response.Data.Add(Byte.Parse(childNode.Value, NumberStyles.AllowHexSpecifier));
						}
					}
				else
					if (node.EventNodeType.EventNodeType == CNode7816Type.SW_STRING)
						{
						String[] elements = node.Value.Split('=', ':');
						if (elements.Length > 1)
							{
							String value = elements[1].Trim(); //This is the value in hex, without leading 0x
							// Expects two hex bytes split by a single space, e.g. "90 00" gives
							// {0x90, 0x00}; a lone "6A" leaves the second byte 00.
							String[] valueElements = value.Split(' ');
							if (valueElements.Length > 0)
								{
								response.StatusWord[0] =  Byte.Parse(valueElements[0], NumberStyles.AllowHexSpecifier);
								}
							if (valueElements.Length > 1)
								{
								response.StatusWord[1] = Byte.Parse(valueElements[1], NumberStyles.AllowHexSpecifier);
								}
							}
						}
				}
			return response;
			}
		}
	}
