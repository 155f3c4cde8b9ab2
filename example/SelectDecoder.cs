/*
 * Defines a high-level decoder that recognises SELECT commands and responses carrying data,
 * decoding the response as an FCI template. SelectDecoder lists one prototype of each. Each class
 * returns a new instance of itself, bound to the same context, from GetConcreteInstance. Its own
 * GetPossibleDecodableObjects names the data objects expected inside: the DF name as text for the
 * command, and for the response a 6F list holding 84 and A5 objects.
 */
using System.Collections.Generic;
using DecodeUtils.Events;
using DecoderISO7816_4.HighLevel;

namespace DecoderISO7816_4.Example
{
	/// <summary>
	/// A small high-level decoder: SELECT with the DF name as text, and its FCI template
	/// </summary>
	public class SelectDecoder : CHLDecoder
	{
		protected override List<CDecodableObject> GetPossibleDecodableObjects()
		{
			return new List<CDecodableObject> { new SelectCommand(this), new FciResponse(this) };
		}
	}

	public class SelectCommand : CCommand
	{
		public SelectCommand(CHLDecoder context) : base(context)
		{}

		protected override bool IsMatchingCommand(C7816_4Command cmd)
		{
			// Only the instruction byte is tested, so every A4 command counts as a Select whatever
			// its class and parameter bytes.
			return cmd.Instruction == 0xA4;
		}

		protected override void DecodeCommand(C7816_4Command cmd)
		{
			Title = "Select";
		}

		protected override List<CDecodableObject> GetPossibleDecodableObjects()
		{
			return new List<CDecodableObject> { new CSimpleDataObject(Context, "DF name", "text") };
		}

		protected override CDecodableObject GetConcreteInstance()
		{
			return new SelectCommand(Context);
		}
	}

	public class FciResponse : CResponse
	{
		public FciResponse(CHLDecoder context) : base(context)
		{}

		//The FCI of the SELECT comes with response data: after GET RESPONSE when the card answered 61 XX
		public override bool IsMatching(object o)
		{
			// Three conditions must all hold: the base match, a command currently tracked in the
			// context, and at least one data byte. A response with a status word only, such as 90
			// 00, is therefore not taken as an FCI.
			return base.IsMatching(o) && Context.CurrentCommand != null && C7816_4Response.GetResponseFromEvent((CEvent)o).Data.Count > 0;
		}

		/// <summary>
		/// The status word adds nothing to the decoded result here.
		/// </summary>
		protected override void DecodeResult(C7816_4Response res)
		{}

		protected override List<CDecodableObject> GetPossibleDecodableObjects()
		{
			// These are the objects looked for inside the template: tag 84 shown as text, and tag
			// A5 with no format given.
			var fciObjects = new List<CDecodableObject>
			{
				new NotDecodableDataObject(Context, new byte[] { 0x84 }, "DF name", "text"),
				new NotDecodableDataObject(Context, new byte[] { 0xA5 }, "FCI proprietary template", null)
			};
			// Both inner objects sit under a single outer list tagged 6F.
			return new List<CDecodableObject> { new CDataObjectList(Context, new byte[] { 0x6F }, "FCI template", fciObjects) };
		}

		protected override CDecodableObject GetConcreteInstance()
		{
			return new FciResponse(Context);
		}
	}
}
