/*
 * Base for command-side decoders. An event matches when it is not from the card and the subclass
 * accepts its parsed command. Decoding records the command as the context's current command, which
 * a later response reads for its title, and then hands the command data bytes to child objects.
 */
using DecodeUtils.Events;

namespace DecoderISO7816_4.HighLevel
{
	public abstract class CCommand : CDecodableObject
	{
		protected abstract bool IsMatchingCommand(C7816_4Command cmd);

		protected abstract void DecodeCommand(C7816_4Command cmd);

		#region Properties

		public string Title
		{ get; set; }

		#endregion

		#region Constructor

		protected CCommand(CHLDecoder pcontext) : base(pcontext) { }

		#endregion

		public override bool IsMatching(object o)
		{
			try
			{
				var evt = (CEvent)o;

				// Any failure, such as a non-CEvent argument or an event that cannot be parsed,
				// falls to the catch and counts as no match.
				return evt.IsCard() == false && this.IsMatchingCommand(C7816_4Command.GetCommandFromEvent(evt));
			}
			catch
			{ }
			return false;
		}

		#region Properties

		protected C7816_4Command Command
		{ get; set; }

		#endregion

		#region CDecodableObject methods

		protected override void Decode(object o)
		{
			var evt = (CEvent)o;

			Command = C7816_4Command.GetCommandFromEvent(evt);

			if (Command != null)
			{
				Context.CurrentCommand = this;

				DecodeCommand(Command);
			}
			else
				Context.CurrentCommand = null;
		}

		protected override object GetChildToken()
		{
			// Returning null when there are no data bytes ends DecodeAll before any child is
			// tried.
			if (Command != null && Command.Data.Count > 0)
				return Command.Data;

			return null;
		}

		protected override void Trace(CEventNode evtNode)
		{
			evtNode.Value = Title;
		}

		#endregion



	}
}
