/*
 * Drives high-level decoding of a block of events. It keeps HF events and secure-messaging command
 * or response APDUs, picks the first candidate that matches each one, decodes it into a tree and
 * traces that tree into a new event. Each traced event then goes through filtering and the
 * optional trigger window before it is collected into the returned block. Command and response
 * objects share state through this context (current command, current result, authentication
 * state), and events are decoded in list order, so a response relies on the command decoded before
 * it.
 */
using System.Collections.Generic;
using DecodeUtils;
using DecodeUtils.Enums;
using DecodeUtils.Events;

namespace DecoderISO7816_4.HighLevel
{
	public abstract class CHLDecoder : CDecoder
	{
		#region Authentication

		public enum EAuthenticationState
		{
			NotDone,
			GettingChallenge,
			ChallengeGot,
			Authenticating,
			AuthenticationDone,
		}

		/// <summary>
		/// Secure-messaging tags are offered as children only once this reaches AuthenticationDone.
		/// </summary>
		public EAuthenticationState AuthenticationState = EAuthenticationState.NotDone;
		#endregion

		#region Fields

		public CDecodableObject DecodeObject;

		protected FilterAndTrigger FilterAndTrigger;

		/// <summary>
		/// Set by a trigger event; while it is true every passing event is kept, until the
		/// after-trigger count is reached.
		/// </summary>
		private bool _eventTriggerFound;
		/// <summary>
		/// Events kept since the trigger, counting the trigger itself.
		/// </summary>
		private int _countAfterFrameTrigger;
		/// <summary>
		/// Ring of the most recent events before a trigger, at most BeforeFrameTrigger long,
		/// flushed into the output when a trigger arrives.
		/// </summary>
		private Queue<CEvent> _bufferTrigger;
		/// <summary>
		/// Output list for the current Decode call; the trigger state in the other fields carries
		/// over between calls.
		/// </summary>
		private List<CEventBase> _eventsDecodedLst;
		#endregion

		protected abstract List<CDecodableObject> GetPossibleDecodableObjects();

		#region Properties

		public CCommand CurrentCommand
		{ get; set; }

		public CResponse CurrentResult
		{ get; set; }

		public CEvent CurrentDecodedEvent
		{ get; set; }

		#endregion

		public override CEventBlock Decode(CEventBlock eventBlock)
		{
			var decodedEventBlockReturned = new CEventBlock();

			var hfFrames = eventBlock.EventList.FindAll(new System.Predicate<CEventBase>
				(
				eb => eb.EventType.EventType == CEventType.GetTypeBaseLabel(CEventType.EEventTypeBase.HF) ||
					(eb.EventProtocol == EProtocol.SM && (eb.EventType.EventType == C7816_4Type.Get7816_4TypeLabel(C7816_4Type.E7816_4Type.COMMAND_APDU) || eb.EventType.EventType == C7816_4Type.Get7816_4TypeLabel(C7816_4Type.E7816_4Type.RESPONSE_APDU)))
				)
			);

			if (hfFrames.Count > 0)
			{
				_eventsDecodedLst = new List<CEventBase>();
				
				foreach (var ebase in hfFrames)
				{
					CurrentDecodedEvent = (CEvent)ebase;

					// An HF event lets the subclass reset per-field state before the event itself
					// is decoded.
					if (CurrentDecodedEvent.EventType.EventType == CEventType.GetTypeBaseLabel(CEventType.EEventTypeBase.HF))
						RfFieldReset(CurrentDecodedEvent);

					// Reset for each event so that an event matching no candidate produces no
					// output.
					DecodeObject = null;
					foreach (var decodableObject in GetPossibleDecodableObjects())
					{
						if (decodableObject.IsMatching(CurrentDecodedEvent))
						{
							DecodeObject = decodableObject;
							break;
						}
					}
					CEvent currentEvent = null;
					if (DecodeObject != null)
					{
						DecodeObject.DecodeAll(CurrentDecodedEvent);
						currentEvent = GetEventTrace(CurrentDecodedEvent);
					}

					if (currentEvent != null)
						FilterAndTriggerEvent(currentEvent);
				}
				// When nothing was kept, the returned block keeps its default event list and block
				// type.
				if (_eventsDecodedLst.Count > 0)
				{
					decodedEventBlockReturned.EventList = _eventsDecodedLst;
					decodedEventBlockReturned.BlockType = eventBlock.BlockType;
				}
			}
			// The machine identifier is copied to whichever of the two blocks lacks one.
			if (string.IsNullOrEmpty(eventBlock.MachineIdentifier) && !string.IsNullOrEmpty(decodedEventBlockReturned.MachineIdentifier))
				eventBlock.MachineIdentifier = decodedEventBlockReturned.MachineIdentifier;
			else if (string.IsNullOrEmpty(decodedEventBlockReturned.MachineIdentifier) && !string.IsNullOrEmpty(eventBlock.MachineIdentifier))
				decodedEventBlockReturned.MachineIdentifier = eventBlock.MachineIdentifier;
			return decodedEventBlockReturned;
		}

		protected virtual void RfFieldReset(CEvent currentResetEvent) { }
		
		/// <summary>
		/// With no options every event is kept; otherwise the filter may drop the event by
		/// returning null. Without trigger mode a surviving event is kept directly. In trigger
		/// mode, events before the trigger wait in the ring, and the trigger flushes the ring and
		/// opens the window. With ActivateAfterFrame the window closes after AfterFrameTrigger
		/// further events. E.g. with AfterFrameTrigger 2 the trigger counts 1, the next event 2 and
		/// the one after 3; 3 - 1 == 2 closes the window, and all three events are kept.
		/// </summary>
		private void FilterAndTriggerEvent(CEvent myEvent)
		{
			if (DecoderOptions == null)
			{
				_eventsDecodedLst.Add(myEvent);
				return;
			}
			myEvent = FilterAndTrigger.FilterTriggerEvent(myEvent, false);

			if (myEvent == null)
				return;
			if (!DecoderOptions.ActivateTrigger)
			{
				_eventsDecodedLst.Add(myEvent);
			}
			if (myEvent.IsTrigger)
			{
				_eventTriggerFound = true;
				_countAfterFrameTrigger = 0;
				// The first trigger fixes DateFirstEvent to the oldest buffered event's date, or
				// to its own date when nothing is buffered.
				if (!FilterAndTrigger.FirstEventFound)
				{
					FilterAndTrigger.FirstEventFound = true;
					if (_bufferTrigger != null && _bufferTrigger.Count > 0)
						FilterAndTrigger.DateFirstEvent = _bufferTrigger.Peek().EventDate;
					else
						FilterAndTrigger.DateFirstEvent = myEvent.EventDate;
				}
			}
			if (_eventTriggerFound)
			{
				if (_bufferTrigger != null && _bufferTrigger.Count > 0 && DecoderOptions.BeforeFrameTrigger != 0)
				{
					do
					{
						_eventsDecodedLst.Add(_bufferTrigger.Dequeue());
					} while (_bufferTrigger.Count > 0);
				}

				_countAfterFrameTrigger++;

				if (_countAfterFrameTrigger - 1 == DecoderOptions.AfterFrameTrigger && DecoderOptions.ActivateAfterFrame)
				{
					_eventTriggerFound = false;
					_countAfterFrameTrigger = 0;
				}
				_eventsDecodedLst.Add(myEvent);
				return;
			}

			if (DecoderOptions.ActivateTrigger && !_eventTriggerFound)
			{
				if (DecoderOptions.BeforeFrameTrigger != 0)
				{
					if (_bufferTrigger == null)
						_bufferTrigger = new Queue<CEvent>(DecoderOptions.BeforeFrameTrigger);

					// When the ring is full the oldest event is dropped; e.g. BeforeFrameTrigger 3
					// keeps only the last three events before the trigger.
					if (_bufferTrigger.Count > 0 && _bufferTrigger.Count == DecoderOptions.BeforeFrameTrigger)
						_bufferTrigger.Dequeue();

					_bufferTrigger.Enqueue(myEvent);

					// The filter sees the date of the oldest buffered event.
					FilterAndTrigger.CurrentDateEvent = _bufferTrigger.Peek().EventDate;
				}
				else
					FilterAndTrigger.CurrentDateEvent = myEvent.EventDate;
			}
		}
		private CEvent GetEventTrace(CEvent initialEvt)
		{
			if (DecodeObject == null) return null;

			// The trace goes into a new event built from the source, with its own empty value
			// node.
			var evt = new CEvent(initialEvt) { ValueNode = new CEventNode("") };

			CFrameTools.DisplayBytes(evt);
			DecodeObject.TraceAll(evt.ValueNode);
			return evt;
		}

		/// <summary>
		/// Offers the secure-messaging tags as possible children only while a command is in
		/// progress and authentication is done; otherwise the list is empty.
		/// </summary>
		public virtual List<CDecodableObject> GetContextPossibleTaggedObjects()
		{	
			var possibleTaggedObjects = new List<CDecodableObject>();

			if (CurrentCommand == null)
				return possibleTaggedObjects;

			if (AuthenticationState != EAuthenticationState.AuthenticationDone)
				return possibleTaggedObjects;

			possibleTaggedObjects.Add(new NotDecodableDataObject(this, new byte[] { 0x87 }, "Secure Messaging - Padding-content indicator", null));
			possibleTaggedObjects.Add(new NotDecodableDataObject(this, new byte[] { 0x97 }, "Secure Messaging - Le", null));
			possibleTaggedObjects.Add(new NotDecodableDataObject(this, new byte[] { 0x99 }, "Secure Messaging - Processing status", null));
			possibleTaggedObjects.Add(new NotDecodableDataObject(this, new byte[] { 0x8E }, "Secure Messaging - Cryptographic checksum", null));
			return possibleTaggedObjects;
		}

		public override void Init()
		{
			base.InitBase();
			FilterAndTrigger = new CFilterAndTrigger(DecoderOptions);
		}

		public virtual string DecodeContent(string contentType, List<byte> content)
		{
			string retVal = null;

			if (contentType == "text")
				retVal = DecodeChar(content.ToArray());
			return retVal;
		}

		public static string DecodeChar(byte[] encodedText)
		{
			// UTF-8 never yields more chars than input bytes, so a buffer of encodedText.Length
			// chars is enough; only the nbChars written are returned.
			var decodedChars = new char[encodedText.Length];
			var nbChars = System.Text.Encoding.UTF8.GetDecoder()
				.GetChars(encodedText, 0, encodedText.Length, decodedChars, 0);
			return new string(decodedChars, 0, nbChars);
		}
	}
}
