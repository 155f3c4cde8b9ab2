/*
 * Rebuilds ISO/IEC 7816-4 command and response APDUs from the byte-level events of a lower
 * transport layer and emits them as decoded events that carry a tree of labelled nodes. Decode
 * walks each block of events. A reader send event starts a new command through DecodeAPDUHeader, a
 * reader receive event adds Lc/Le and data bytes through DecodeDataTerminal, a card receive event
 * collects response data through DecodeDataCard, and a card acknowledgement adds the status word
 * and closes the APDU. The APDU under construction, its data node, the length counters and the
 * last end time live in instance fields that persist between Decode calls, so one APDU can span
 * several blocks until FlushApdu passes it to FilterAndTriggerEvent. That method applies the
 * filter options and the before/after trigger window before anything reaches the output list.
 * Power and RF-field events pass through with their bytes listed and their historical bytes
 * decoded by the COMPACT-TLV helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using DecodeUtils;
using DecodeUtils.Enums;
using DecodeUtils.Events;
using DecoderISO14443_3;
using DecoderISO7816_3;
using DecoderMPLogC;

namespace DecoderISO7816_4
{
    /// <summary>
    /// Decoder for the 7816-4 layer. Every field below is per-run state that survives from one
    /// Decode call to the next, so Init must run before a new capture is decoded or leftovers from
    /// the previous run leak into the first APDU.
    /// </summary>
    public class CDecoderISO7816_4 : CDecoder
    {
        /// <summary>
        /// Set from bit 8 of the CLA byte in DecodeAPDUHeader before DecodeInstruction runs.
        /// DecodeInstruction reads it only for unknown INS values, choosing the RFU label when true
        /// and the proprietary label when false.
        /// </summary>
        private bool _currentInsIsIndustryCommand = true;
        /// <summary>
        /// The APDU event being assembled. It is null between APDUs, created by CreateApdu
        /// (directly or through DecodeAPDUHeader) and set back to null by FlushApdu or by the
        /// end-of-capture branch of Decode.
        /// </summary>
        private CEvent _currentApduEvent;
        /// <summary>
        /// INS byte of the most recent command header. TranslateData compares it with 0xA4 when the
        /// command is flushed.
        /// </summary>
        private byte _currentIns;
        /// <summary>
        /// Label chosen by DecodeInstruction. DecodeAPDUHeader appends it to the APDU root node's
        /// Value and uses it as the ShortValue.
        /// </summary>
        private string _currentApduIns = string.Empty;
        /// <summary>
        /// End date of the last event folded into the current APDU. FlushApdu and the
        /// end-of-capture branch copy it into EventDateEnd so the APDU's span ends at its last
        /// byte, not at its first event.
        /// </summary>
        private double _previousEventDateEnd;

        /// <summary>
        /// Only used inside the power/RF branch of Decode while the raw byte list is built; it is
        /// reset to null right after.
        /// </summary>
        private CEventNode _bytesNode;
        /// <summary>
        /// DATA node of the current APDU. It is created lazily on the first data byte and kept
        /// across events so data split over several transport events lands under one node.
        /// FlushApdu appends the byte count and clears it.
        /// </summary>
        private CEventNode _dataNode;
        /// <summary>
        /// Node that collects the Lc or Le bytes of a command while DecodeDataTerminal loops over
        /// length nodes. It stays non-null until the length value has been appended, which is how
        /// the method knows trailing length bytes still need a value.
        /// </summary>
        private CEventNode _lcNode;

        /// <summary>
        /// Expected command data length: the Lc read from length nodes, or the P3 value returned by
        /// DecodeP3. FlushApdu compares it with _currentCommandDataBytes.
        /// </summary>
        private int _currentLcValue;
        /// <summary>
        /// Expected response length. -1 means a header with P3 was seen and P3 has not yet been
        /// assigned to Lc or Le; 0 means no Le; 256 and 0x10000 come from the zero encodings.
        /// </summary>
        private int _currentLeValue;
        /// <summary>
        /// Data bytes counted in DecodeDataTerminal for the current command; reset when its data
        /// node is created.
        /// </summary>
        private int _currentCommandDataBytes;
        /// <summary>
        /// Data bytes counted in DecodeDataCard for the current response; reset when its data node
        /// is created.
        /// </summary>
        private int _currentResponseDataBytes;

        /// <summary>
        /// Output list for the current Decode call. It is allocated fresh on every call, so decoded
        /// events from earlier blocks are not returned again.
        /// </summary>
        private List<CEventBase> _eventsDecodedLst;

        /// <summary>
        /// Set by DecodeP1P2 for SELECT FILE by path or by DF name, and cleared at the start of
        /// every DecodeP1P2 call, so only the latest command header decides whether TranslateData
        /// runs.
        /// </summary>
        private bool _mustTranslateDataFieldInAscii;

        /// <summary>
        /// True unless the last decoded status word had SW1 0x90 or 0x61. FlushApdu uses it to skip
        /// the length error on responses whose status word already reports a failure.
        /// </summary>
        private bool _currentSwError;

        /// <summary>
        /// Allows to monitor if an event trigger has been found or not
        /// </summary>
        private bool _eventTriggerFound;

        /// <summary>
        /// Allows to count the number of events after the last frame trigger
        /// Used with _eventsAfterFrameTrigger to monitor the number of event after frame trigger
        /// Also used with _eventTriggerFound
        /// Reinitialized when number of events is correct
        /// </summary>
        private int _countAfterFrameTrigger;

        /// <summary>
        /// Buffer queue containing events occurring bedore the last frame trigger
        /// </summary>
        private Queue<CEvent> _bufferTrigger;

        /// <summary>
        /// The protocol is the only state set here; every other field is prepared by Init.
        /// </summary>
        public CDecoderISO7816_4()
        {
            DecoderProtocol = EProtocol.ISO_IEC_7816;
        }

        /// <summary>
        /// Initializes special fields that must be reinitialized at each run
        /// </summary>
        public override void Init()
        {
            //Initilialize common fields
            InitBase();
            // Each per-APDU field is returned to its start value. _bufferTrigger is dropped so the
            // pre-trigger queue is rebuilt on first use with the BeforeFrameTrigger size in force
            // for the new run.
            _currentInsIsIndustryCommand = true;
            _currentApduIns = string.Empty;
            _currentApduEvent = null;
            _bytesNode = null;
            _previousEventDateEnd = 0;
            _lcNode = null;
            _currentLcValue = 0;
            _currentLeValue = 0;
            _currentCommandDataBytes = 0;
            _currentResponseDataBytes = 0;
            _dataNode = null;
            _currentSwError = false;
            _eventTriggerFound = false;
            _countAfterFrameTrigger = 0;
            _bufferTrigger = null;
        }

        /// <summary>
        /// 7816-4 decoding method
        /// </summary>
        /// <param name="eventBlock">Block of events to decode</param>
        /// <returns>Block of decoded events</returns>
        public override CEventBlock Decode(CEventBlock eventBlock)
        {
            // The incoming list is read but not modified; decoded events are new objects or new
            // APDU events.
            var eventList = eventBlock.EventList;

            //Decoded event list allocation
            _eventsDecodedLst = new List<CEventBase> { Capacity = 1024 };

            // A result block is returned even when nothing was decoded; only its identifiers are
            // filled in that case.
            var eventBlockResult = new CEventBlock();
            // Cast throws if an entry is not a CEvent, and TakeWhile stops at the first null
            // entry, so events after a null slot in the list are not decoded.
            foreach (var eventInList in eventList.Cast<CEvent>().TakeWhile(evt => evt != null))
            {
                // The pending APDU is flushed before the error event is forwarded so the output
                // keeps chronological order. There is no continue, so the error event is then also
                // tested by the branches below.
                if (CheckTypeBase(eventInList.EventType, CEventType.EEventTypeBase.ERROR))
                {
                    //Error event
                    FlushApdu(_eventsDecodedLst);
                    // Error events are forwarded unchanged through the same filter and trigger
                    // logic as decoded events.
                    FilterAndTriggerEvent(eventInList);
                }

                // Power and RF-field events end any APDU in progress and are re-emitted as 7816
                // events showing their raw bytes and any historical bytes.
                if (CheckType(eventInList.EventType, CMPLogType.EMPLogEventType.POWER_ON) ||
                    CheckType(eventInList.EventType, CMPLogType.EMPLogEventType.POWER_OFF) ||
                    CheckType14443(eventInList.EventType, C14443Type.E14443Type.EVT_RF_ON))
                {
                    //Power On, Off or Rf Field frame (/!\ MP-Log Power On/Off frames are not given with decoding level of verbosity)
                    FlushApdu(_eventsDecodedLst);

                    //creation of a new event based on the previous one
                    var decodedEvent = new CEvent(eventInList)
                    {
                        EventTiming = null,
                        ValueNode = new CEventNode(eventInList.EventType.EventType)
                    };

                    //Add Bytes node
                    _bytesNode = decodedEvent.ValueNode.AddChild(StringConstants.BytesNodeName, 0);
                    // Each raw byte becomes a VALUE child formatted as two hex digits, in the
                    // order it appears in the event.
                    for (var i = 0; i < eventInList.NBBytes; i++)
                    {
                        _bytesNode.AddChild(eventInList.ValueBytes[i].ToString("X2"), new CEventNodeType(CEventNodeType.EEventNodeTypeBase.VALUE), 0);
                    }
                    // Cleared so the power-event byte node is never reused by later decoding.
                    _bytesNode = null;

                    // The historical bytes are located through the first COMMENT-typed child of
                    // the incoming event's tree; its FirstByteIndex and NBBytes give their
                    // position in the event bytes.
                    if (eventInList.ValueNode != null && eventInList.ValueNode.Nodes != null)
                    {
                        // FirstOrDefault returns null when no COMMENT child exists, which skips
                        // historical-byte decoding entirely.
                        var histNode = eventInList.ValueNode.Nodes.FirstOrDefault(node => node.EventNodeType.EventNodeType == CEventNodeType.GetTypeBaseLabel(CEventNodeType.EEventNodeTypeBase.COMMENT));
                        if (histNode != null)
                        {
                            // A COMMENT node without children is treated as carrying no historical
                            // bytes.
                            if (histNode.Nodes != null && histNode.Nodes.Count > 0)
                            {
                                var valueFormat = decodedEvent.ValueNode.AddChild(StringConstants.HistoricalBytesNodeName, 0);
                                // Copies the slice into a zero-based array. For example
                                // FirstByteIndex 4 and NBBytes 6 copy event bytes 4 to 9 into
                                // histValue[0..5]. The source is decodedEvent, which was built
                                // from the incoming event.
                                var histValue = new byte[histNode.NBBytes];
                                for (int i = histNode.FirstByteIndex, j = 0; i < histNode.NBBytes + histNode.FirstByteIndex; i++, j++)
                                {
                                    histValue[j] = decodedEvent.ValueBytes[i];
                                }

                                // The first historical byte is the category indicator and selects
                                // the layout of the rest: 0x80 is parsed as COMPACT-TLV, 0x00 has
                                // a fixed three-byte status trailer, 0x10 adds nothing, 0x81 to
                                // 0x8F and all other values are listed raw.
                                var format = histValue[0];
                                switch (format)
                                {
                                    // With 0x80 every byte after the indicator is a COMPACT-TLV
                                    // object handled by DecodeCompactTlv.
                                    case 0x80:
                                        var nodeValue = valueFormat.AddChild(string.Format(StringConstants.ValueByteFormat, StringConstants.CategoryIndicator80, format), new CEventNodeType(CEventNodeType.EEventNodeTypeBase.COMMENT), 1);
                                        DecodeCompactTlv(histValue, nodeValue);
                                        break;
                                    // With 0x00 the last three bytes are status information (life
                                    // status plus SW1 SW2) and everything between the indicator
                                    // and them is listed raw.
                                    case 0x00:
                                        nodeValue = valueFormat.AddChild(string.Format(StringConstants.ValueByteFormat, StringConstants.CategoryIndicator00, format), new CEventNodeType(CEventNodeType.EEventNodeTypeBase.COMMENT), 1);
                                        // Example with 10 historical bytes: the loop lists indexes
                                        // 1 to 6 and leaves index at 7, so DecodeStatusInformation
                                        // reads the life status at 7 and the status word at 8 and
                                        // 9. With fewer than 4 bytes the loop does not run and
                                        // index stays 1.
                                        var index = 1;
                                        for (; index < histValue.Length - 3; index++)
                                        {
                                            nodeValue.AddChild(string.Format("{0:X2}", histValue[index]), new CEventNodeType(CEventNodeType.EEventNodeTypeBase.VALUE), 1);
                                        }

                                        // nbSi 3 asks for both the life status byte and the two
                                        // status word bytes.
                                        DecodeStatusInformation(3, histValue, index, nodeValue);
                                        break;
                                    // Only the category node added above is kept for 0x10.
                                    case 0x10:
                                        break;
                                    default:
                                        // Both the 0x81 to 0x8F range and every other value list
                                        // the bytes after the indicator raw; they differ only in
                                        // the label of the category node.
                                        if (format >= 0x81 &&
                                            format <= 0x8F)
                                        {
                                            nodeValue = valueFormat.AddChild(string.Format(StringConstants.ValueByteFormat, StringConstants.CategoryIndicatorRfu, format), new CEventNodeType(CEventNodeType.EEventNodeTypeBase.COMMENT), 1);
                                            for (var i = 1; i < histValue.Length; i++)
                                            {
                                                nodeValue.AddChild(string.Format("{0:X2}", histValue[i]), new CEventNodeType(CEventNodeType.EEventNodeTypeBase.VALUE), 1);
                                            }
                                        }
                                        else
                                        {
                                            nodeValue = valueFormat.AddChild(string.Format(StringConstants.ValueByteFormat, StringConstants.CategoryIndicatorProp, format), new CEventNodeType(CEventNodeType.EEventNodeTypeBase.COMMENT), 1);
                                            for (var i = 1; i < histValue.Length; i++)
                                            {
                                                nodeValue.AddChild(string.Format("{0:X2}", histValue[i]), new CEventNodeType(CEventNodeType.EEventNodeTypeBase.VALUE), 1);
                                            }
                                        }
                                        break;
                                }
                            }
                        }
                    }
                    // Set before filtering so downstream consumers see the re-emitted event under
                    // this decoder's protocol.
                    decodedEvent.EventProtocol = EProtocol.ISO_IEC_7816;
                    FilterAndTriggerEvent(decodedEvent);
                }
                else if (!eventInList.IsCard())
                {
                    //Reader Event
                    if (CheckType7816_3(eventInList.EventType, C7816_3Type.E7816_3Type.SEND_BYTE))
                    {
                        //Reader Sending event
                        //Flush previous APDU first
                        FlushApdu(_eventsDecodedLst);

                        //Then Decode current event
                        DecodeAPDUHeader(eventInList);
                    }
                    else if (CheckType7816_3(eventInList.EventType, C7816_3Type.E7816_3Type.RECEIVE_BYTE))
                    {
                        // Reader receive bytes continue the open command with its Lc/Le and data;
                        // they are dropped when no command is open.
                        DecodeDataTerminal(eventInList);
                    }
                }
                else
                {
                    //Card Event
                    if (_currentApduEvent != null && !_currentApduEvent.IsCard())
                    {
                        //Flush current APDU if the new event is an Input or an ACK and the current apdu comes from the reader
                        if (CheckType7816_3(eventInList.EventType, C7816_3Type.E7816_3Type.RECEIVE_BYTE) ||
                            CheckType7816_3(eventInList.EventType, C7816_3Type.E7816_3Type.ACK_FRAME))
                        {
                            // A card receive or acknowledgement after a reader APDU closes the
                            // command so the response becomes its own event. FlushApdu keeps the
                            // length counters, so the command's P3 is still available when the
                            // response is checked.
                            FlushApdu(_eventsDecodedLst);
                        }
                    }

                    // Card receive bytes are response data; DecodeDataCard creates the response
                    // APDU if none is open.
                    if (CheckType7816_3(eventInList.EventType, C7816_3Type.E7816_3Type.RECEIVE_BYTE))
                    {
                        // An APDU opened here has its type chosen by CreateApdu from the card
                        // event's direction.
                        DecodeDataCard(eventInList);
                    }
                    else if (CheckType7816_3(eventInList.EventType, C7816_3Type.E7816_3Type.ACK_FRAME))
                    {
                        //Decoding Event's Acknowledgment
                        var b1 = (byte)0;
                        // b1 and b2 stay 0 for missing bytes, so a one-byte acknowledgement is
                        // decoded as b1 with SW2 0, and an empty one as 00 00.
                        var b2 = (byte)0;
                        // valStr is built back to front: SW2 is prefixed with a space first and
                        // SW1 is put in front when present, giving for example "90 00: ".
                        var valStr = "";

                        // The second byte is read first so its text can be placed after the first
                        // byte's text.
                        if (eventInList.NBBytes > 1)
                        {
                            b2 = eventInList.ReadByte(1);
                            valStr = " " + string.Format("{0:X2}", b2);
                        }
                        if (eventInList.NBBytes > 0)
                        {
                            b1 = eventInList.ReadByte(0);
                            valStr = string.Format("{0:X2}", b1) + valStr;
                        }
                        // The trailing colon separates the raw bytes from the error label that
                        // follows in the non-decoded branch.
                        valStr += ": ";

                        // An acknowledgement with no open APDU still gets an APDU of its own so
                        // the status word has a node to be attached to.
                        if (_currentApduEvent == null)
                        {
                            CreateApdu(eventInList);
                        }

                        //Decode Status if apdu creation ok
                        if (_currentApduEvent != null)
                        {
                            // When the transport layer reports an error, the bytes are shown with
                            // the error label and the status word is not interpreted; otherwise
                            // DecodeStatusWord sets _currentSwError and appends "(SW = ...)" to
                            // the APDU.
                            if (eventInList.Status != EErrorCode.NO_ERROR)
                            {
                                // Weight 2 on the child, like the decoded status word node,
                                // reflecting the two status bytes.
                                _currentApduEvent.ValueNode.AddChild(@"Status Word: " + valStr + CErrorLabel.GetErrorName(eventInList.Status), new CNode7816Type(CNode7816Type.EEventNodeType7816.STATUS_WORD_VALUE), 2);
                                _currentApduEvent.Status = eventInList.Status;
                            }
                            else
                            {
                                // DecodeStatusWord also updates _currentSwError, which FlushApdu
                                // below reads for its length check.
                                DecodeStatusWord(b1, b2, _currentApduEvent.ValueNode);
                            }

                            //Filling value's button
                            _currentApduEvent.WriteData(_currentApduEvent.NBBytes, eventInList.ValueBytes, eventInList.NBBytes);
                            // Recorded before flushing so FlushApdu ends the APDU at the end of
                            // the acknowledgement.
                            _previousEventDateEnd = eventInList.EventDateEnd;

                            // An acknowledgement always completes the APDU it belongs to.
                            FlushApdu(_eventsDecodedLst);
                        }
                    }
                }
            }

            // A block number of -1 makes a still-open APDU be emitted now instead of waiting for a
            // later event. This path skips FlushApdu, so no length check, byte-count suffix or
            // ASCII translation is applied; the Contains test keeps the APDU from being added
            // twice.
            if (eventBlock.NumberOfBlock == -1 && _currentApduEvent != null && !_eventsDecodedLst.Contains(_currentApduEvent))
            {
                // The end date is taken from the last byte consumed, the same rule FlushApdu uses.
                _currentApduEvent.EventDateEnd = _previousEventDateEnd;
                _currentApduEvent.EventProtocol = EProtocol.ISO_IEC_7816;
                FilterAndTriggerEvent(_currentApduEvent);
                _currentApduEvent = null;
            }


            // EventList and BlockType are only set when something was decoded, otherwise the block
            // keeps its defaults.
            if (_eventsDecodedLst.Count > 0)
            {
                eventBlockResult.EventList = _eventsDecodedLst;
                eventBlockResult.BlockType = eventBlock.BlockType;
            }
            // The identifiers are copied in every case so the result can be matched to its source
            // even when empty.
            eventBlockResult.MachineIdentifier = eventBlock.MachineIdentifier;
            eventBlockResult.ModuleIdentifier = eventBlock.ModuleIdentifier;
            return eventBlockResult;
        }

        /// <summary>
        /// Trigger Event processing
        /// </summary>
        /// <param name="myEvent">The event triggered</param>
        private void FilterAndTriggerEvent(CEvent myEvent)
        {
            // Without options every event goes straight to the output and the trigger window is
            // never used.
            if (DecoderOptions == null)
            {
                _eventsDecodedLst.Add(myEvent);
                return;
            }

            // A new filter object is built for each event from the current options.
            var filterTriggerEvent = new CFilterAndTrigger(DecoderOptions);
            // The filter returns a possibly updated event; its IsTrigger flag is read below.
            myEvent = filterTriggerEvent.FilterTriggerEvent(myEvent, false);
            // A null result means the event is filtered out; it neither reaches the output nor
            // enters the pre-trigger buffer.
            if (myEvent == null)
            {
                return;
            }

            // Without trigger mode the event is emitted now; the rest of the method manages the
            // window that applies when trigger mode is on.
            if (!DecoderOptions.ActivateTrigger)
            {
                _eventsDecodedLst.Add(myEvent);
            }

            //if it's a trigger, set all the necessary variables
            if (myEvent.IsTrigger)
            {
                // Opening the window makes this and the following events go through the
                // after-trigger path below.
                _eventTriggerFound = true; //set the flag to true meanings that we found a event trigger
                // Each new trigger restarts the after-trigger count, so overlapping triggers
                // extend the window.
                _countAfterFrameTrigger = 0; //reinitialize the number of events that occured after the trigger


                //Add the trigger event dates 
                if (!FilterAndTrigger.FirstEventFound)
                {
                    // Only the first trigger of the run records DateFirstEvent.
                    FilterAndTrigger.FirstEventFound = true;
                    // When pre-trigger events are buffered, the window is dated from the oldest of
                    // them, since they will be emitted before the trigger.
                    if (_bufferTrigger != null && _bufferTrigger.Count > 0)
                    {
                        FilterAndTrigger.DateFirstEvent = _bufferTrigger.Peek().EventDate;
                    }
                    else
                    {
                        FilterAndTrigger.DateFirstEvent = myEvent.EventDate;
                    }
                }
            }

            // Inside the window every event is emitted and counted; this branch always returns.
            if (_eventTriggerFound)
            {
                //look if current event is event trigger or is event that occurs before or after event trigger

                // if ready to display events that occurs before frame trigger
                if (_bufferTrigger != null && _bufferTrigger.Count != 0 && DecoderOptions.BeforeFrameTrigger != 0)
                {
                    //we unstack the bufferQueue of events generating by the beforeFrameTrigger method
                    do
                    {
                        // Buffered pre-trigger events are moved to the output before the current
                        // event so the output stays in time order, and the queue is left empty for
                        // the next trigger.
                        _eventsDecodedLst.Add(_bufferTrigger.Dequeue());
                    } while (_bufferTrigger.Count > 0);
                }

                //ready to display events that not occurs before frame trigger
                _countAfterFrameTrigger++;
                // The count includes the trigger itself. With AfterFrameTrigger 3 the counts run
                // 1, 2, 3, 4 and the window closes on the fourth event, so the trigger plus three
                // following events are emitted. When ActivateAfterFrame is false the window stays
                // open.
                if (_countAfterFrameTrigger - 1 == DecoderOptions.AfterFrameTrigger &&
                    DecoderOptions.ActivateAfterFrame)
                {
                    // Closing the window sends later events back to buffering until the next
                    // trigger.
                    _eventTriggerFound = false; //event trigger panel is found => disabling the flag
                    _countAfterFrameTrigger = 0; //reinitialize the number of events that occured after the trigger
                }

                // The event that closes the window is still emitted.
                _eventsDecodedLst.Add(myEvent);
                return;
            }

            // Outside the window and in trigger mode, events are held only as pre-trigger context
            // and not emitted.
            if (DecoderOptions.ActivateTrigger)
            {
                //if a trigger has not been found we check if we have to match events occurring before the trigger
                if (!_eventTriggerFound)
                {
                    // A zero BeforeFrameTrigger keeps no context; only the current date is
                    // tracked.
                    if (DecoderOptions.BeforeFrameTrigger != 0)
                    {
                        // The queue is created on first use with the configured size as its
                        // initial capacity.
                        if (_bufferTrigger == null)
                        {
                            // Capacity only pre-sizes the queue; the bound is kept by the dequeue
                            // below.
                            _bufferTrigger = new Queue<CEvent>(DecoderOptions.BeforeFrameTrigger);
                        }
                        // Keeps a rolling window of the last BeforeFrameTrigger events. With a
                        // size of 2, events A, B and C leave B and C queued.
                        if (_bufferTrigger.Count != 0 && _bufferTrigger.Count == DecoderOptions.BeforeFrameTrigger)
                        {
                            //dequeue the top event of the queue to avoid overflow of the queue
                            _bufferTrigger.Dequeue();
                        }
                        //adding the current event to the buffer of events occuring before the trigger
                        _bufferTrigger.Enqueue(myEvent);

                        //adding the current date of the first element of the queue
                        FilterAndTrigger.CurrentDateEvent = _bufferTrigger.Peek().EventDate;
                    }
                    else
                    {
                        // Without a pre-trigger buffer the current date is the event's own.
                        FilterAndTrigger.CurrentDateEvent = myEvent.EventDate;
                    }
                }
            }
        }

        /// <summary>
        /// Data terminal processing 
        /// </summary>
        /// <param name="eventInList"></param>
        private void DecodeDataTerminal(CEvent eventInList)
        {
            // Reader bytes that arrive without an open command have no APDU to join and are
            // dropped.
            if (_currentApduEvent == null)
            {
                return;
            }

            // The DATA label, with any error appended below, is only used if this call creates the
            // data node.
            var thisText = new StringBuilder(StringConstants.DataNode);
            // currentIndex starts at the APDU byte count before this event's bytes are added and
            // is later moved past any length bytes, giving the data node's first byte index.
            var currentIndex = _currentApduEvent.NBBytes; //current apdu index before the given application event
            _currentApduEvent.WriteData(currentIndex, eventInList.ValueBytes, eventInList.NBBytes);

            // An error on any fragment marks the whole APDU and the data label.
            if (eventInList.Status != EErrorCode.NO_ERROR)
            {
                thisText.Append(StringConstants.DataError);
                thisText.Append(CErrorLabel.GetErrorName(eventInList.Status));
                _currentApduEvent.Status = eventInList.Status;
            }

            // indexByte counts the length bytes seen in the current Lc/Le group.
            var indexByte = 0;
            // One three-byte slot per length group; the list starts with two slots and grows if a
            // third group appears.
            var lcBytesTab = new List<byte[]> { new byte[3], new byte[3] };
            // Index of the length group being filled; it moves on when a data byte ends the group.
            var lcIndex = 0;

            // Decoding relies on the typed child nodes of the incoming event; an event without
            // them only contributes raw bytes and timing.
            if (eventInList.ValueNode != null && eventInList.ValueNode.Nodes != null)
            {
                // Children typed LC_FIELD or LC_FIELD_2 mark length bytes, VALUE children mark
                // data bytes, and the children are visited in order, so a length group is followed
                // by the data it announces.
                var nodeTypeBase = CNode7816Type.GetNodeTypeLabel(CNode7816Type.EEventNodeType7816.LC_FIELD);
                var nodeTypeBase2 = CNode7816Type.GetNodeTypeLabel(CNode7816Type.EEventNodeType7816.LC_FIELD_2);
                var nodeTypeVal = CEventNodeType.GetTypeBaseLabel(CEventNodeType.EEventNodeTypeBase.VALUE);
                // Each child's FirstByteIndex points into the incoming event's ValueBytes.
                foreach (var valueNode in eventInList.ValueNode.Nodes)
                {
                    // Both length node types feed the same group.
                    if (valueNode.EventNodeType.EventNodeType == nodeTypeBase || valueNode.EventNodeType.EventNodeType == nodeTypeBase2)
                    {
                        // At most three length bytes are kept per group; any further ones are
                        // ignored.
                        if (indexByte < 3)
                        {
                            // A new slot is appended when the group index has run past the slots
                            // allocated so far.
                            if (lcIndex == lcBytesTab.Count)
                            {
                                lcBytesTab.Add(new byte[3]);
                            }

                            // The group's byte is read from the event at the position the child
                            // node records.
                            lcBytesTab[lcIndex][indexByte] = eventInList.ValueBytes[valueNode.FirstByteIndex];

                            // The first byte of a group creates the length node labelled with the
                            // child's type; later bytes are appended, so 00 01 02 shows as ": 00
                            // 01 02".
                            if (indexByte == 0)
                            {
                                _lcNode = _currentApduEvent.ValueNode.AddChild(valueNode.EventNodeType.EventNodeType + @": " +
                                        string.Format("{0:X2}", lcBytesTab[lcIndex][0]), valueNode.EventNodeType, 0);
                            }
                            else
                            {
                                // Later bytes are appended only while the length node of this
                                // group is still open.
                                if (_lcNode != null) {
                                    _lcNode.Value = _lcNode.Value + @" " +
                                        string.Format("{0:X2}", lcBytesTab[lcIndex][indexByte]);
                                }
                            }
                            // Counts the bytes of this group; the count decides how the value is
                            // computed.
                            indexByte++;
                        }
                    }
                    else if (valueNode.EventNodeType.EventNodeType == nodeTypeVal)
                    {
                        //lc absent when no lc byte precedes the data
                        if (indexByte != 0)
                        {
                            // Reached when a data byte follows length bytes, which makes the group
                            // an Lc.
                            ushort lcValue;
                            // One byte is the value itself. With two or three bytes the last two
                            // are combined; BitConverter uses host byte order, so on little-endian
                            // hosts slot 1 is the high byte. Three bytes 00 01 02 give 0x0102 =
                            // 258.
                            switch (indexByte)
                            {
                                case 1:
                                    lcValue = lcBytesTab[lcIndex][0];
                                    break;
                                default:
                                    // Slot 0 is ignored for two and three bytes, and a slot that
                                    // was not written stays 0.
                                    lcValue = BitConverter.ToUInt16(new[]
                                                                        {
                                                                            lcBytesTab[lcIndex][2],
                                                                            lcBytesTab[lcIndex][1]
                                                                        }, 0);
                                    break;
                            }

                            // The next length group, if any, uses a fresh slot.
                            lcIndex++;

                            // The value is shown as "(N bytes)", or "(N byte)" when N is 0 or 1,
                            // and the node is closed so the trailing-Le step below does not treat
                            // it as open.
                            if (_lcNode != null) {
                                _lcNode.Value = _lcNode.Value + @" (" +
                                    lcValue.ToString(CultureInfo.InvariantCulture) +
                                    (lcValue > 1 ? @" bytes)" : @" byte)");
                                _lcNode = null;
                            }
                            // Stored for FlushApdu, which compares it with the number of data
                            // bytes counted.
                            _currentLcValue = lcValue;
                            // Moves the data start past the length bytes so the data node's
                            // FirstByteIndex points at the first data byte.
                            currentIndex += indexByte;
                            indexByte = 0;
                        }

                        // The data node is created once per APDU, so data in later events is
                        // appended to the same node and the counter is reset only here.
                        if (_dataNode == null)
                        {
                            _dataNode = _currentApduEvent.ValueNode.AddChild(thisText.ToString(), new CNode7816Type(CNode7816Type.EEventNodeType7816.DATA), 0);
                            // Counting starts at creation; each VALUE child adds one.
                            _currentCommandDataBytes = 0;
                            _dataNode.FirstByteIndex = currentIndex;
                        }

                        // Each data byte becomes a hex child of the data node.
                        _dataNode.AddChild(eventInList.ValueBytes[valueNode.FirstByteIndex].ToString("X2"), new CEventNodeType(CEventNodeType.EEventNodeTypeBase.VALUE), 1);
                        _currentCommandDataBytes++;
                    }
                }
            }

            // Length bytes with no data after them in this event are an Le. An open length node is
            // required, so an Le is only computed while the group's node has not been closed by a
            // data byte.
            if (indexByte != 0 && _lcNode != null)
            {
                //Le (no exchange_apdu)
                int lcValue;
                // A value of zero stands for the maximum: one byte 00 means 256, two or three zero
                // bytes mean 65536. One byte 0x10 gives 16, and three bytes 00 01 00 give 256.
                switch (indexByte)
                {
                    case 1:
                        lcValue = lcBytesTab[lcIndex][0];
                        // A single zero byte is the short-form maximum.
                        if (lcValue == 0)
                        {
                            lcValue = 256;
                        }
                        break;
                    // Two bytes are read from slots 0 and 1, the first being the high byte on
                    // little-endian hosts.
                    case 2:
                        lcValue = BitConverter.ToUInt16(new[]
                                                                        {
                                                                            lcBytesTab[lcIndex][1],
                                                                            lcBytesTab[lcIndex][0]
                                                                        }, 0);
                        // A two-byte zero is the extended-form maximum.
                        if (lcValue == 0)
                        {
                            lcValue = 0x10000;
                        }
                        break;
                    // Three bytes skip the leading slot and read slots 1 and 2, as for the Lc
                    // above.
                    default:
                        lcValue = BitConverter.ToUInt16(new[]
                                                                        {
                                                                            lcBytesTab[lcIndex][2],
                                                                            lcBytesTab[lcIndex][1]
                                                                        }, 0);
                        if (lcValue == 0)
                        {
                            lcValue = 0x10000;
                        }
                        break;
                }

                // Same suffix rule as the Lc; values above 1 are shown as bytes.
                _lcNode.Value = _lcNode.Value + @" (" +
                                lcValue.ToString(CultureInfo.InvariantCulture) +
                                (lcValue > 1 ? @" bytes)" : @" byte)");
                _lcNode = null;
                // FlushApdu treats a non-zero Le as a command that expects response data and skips
                // the Lc check.
                _currentLeValue = lcValue;
            }

            // Both the APDU and the flush timing move to the end of the last reader fragment.
            _currentApduEvent.EventDateEnd = eventInList.EventDateEnd;
            _previousEventDateEnd = eventInList.EventDateEnd;
        }

        /// <summary>
        /// Data card processing
        /// </summary>
        /// <param name="eventInList"></param>
        private void DecodeDataCard(CEvent eventInList)
        {
            // A -1 Le means the command header carried a P3 that was not used as an Lc, so when
            // card data arrives P3 becomes the expected response length and Lc is cleared. These
            // fields still hold the command's values because FlushApdu does not reset them.
            if (_currentLeValue == -1 && _currentLcValue > 0)
            {
                _currentLeValue = _currentLcValue;
                _currentLcValue = 0;
            }

            // The first card byte opens a response APDU.
            if (_currentApduEvent == null)
            {
                CreateApdu(eventInList);
            }

            if (_currentApduEvent != null)
            {
                // Position in the APDU where this fragment's bytes begin; it becomes the data
                // node's first index when the node is created here.
                var currentIndex = _currentApduEvent.NBBytes; //current apdu index before the given application event
                _currentApduEvent.WriteData(currentIndex, eventInList.ValueBytes, eventInList.NBBytes);

                // Later card fragments append to the existing data node, so an error on a later
                // fragment is recorded only in the event status, not in the label.
                if (_dataNode == null)
                {
                    //String Builder to append with Data node type
                    var thisText = new StringBuilder(StringConstants.DataNode);

                    // The error label is added only when the fragment that creates the node
                    // carries an error.
                    if (eventInList.Status != EErrorCode.NO_ERROR)
                    {
                        thisText.Append(StringConstants.DataError);
                        thisText.Append(CErrorLabel.GetErrorName(eventInList.Status));
                    }

                    // The response data node is added at the top level of the APDU tree.
                    _dataNode = _currentApduEvent.ValueNode.AddChild(thisText.ToString(), new CNode7816Type(CNode7816Type.EEventNodeType7816.DATA), 0);
                    _currentResponseDataBytes = 0;
                    _dataNode.FirstByteIndex = currentIndex;
                }
            }

            // Every response byte is listed and counted; FlushApdu compares the count with the
            // expected Le.
            for (var i = 0; i < eventInList.NBBytes; i++)
            {
                _dataNode.AddChild(eventInList.ValueBytes[i].ToString("X2"), new CEventNodeType(CEventNodeType.EEventNodeTypeBase.VALUE), 1);
                _currentResponseDataBytes++;
            }

            // FlushApdu will end the response at this fragment.
            _previousEventDateEnd = eventInList.EventDateEnd;
        }

        /// <summary>
        /// If the instruction is Select File (A4) this method translates the bytes of the given apdu event's file's path from
        /// decimal to ASCII and add the result to the value button (the value button must exist before!)
        /// </summary>
        /// <param name="firstByteIndex">The first byte to decode</param>
        /// <param name="nbBytes">The number of bytes to decode</param>
        private void TranslateData(int firstByteIndex, int nbBytes)
        {
            // Called from FlushApdu for command APDUs that have a data node, with that node's
            // first index and byte count.
            if (_currentApduEvent != null)
            {
                // Only SELECT FILE commands whose P1 asked for path or DF-name selection get the
                // ASCII line.
                if (_currentIns == 0xA4 && _mustTranslateDataFieldInAscii)
                {
                    // A US-ASCII decoder with a "-" replacement shows every byte above 0x7F as "-"
                    // instead of throwing.
                    var enc =
                        Encoding.GetEncoding("us-ascii", new EncoderReplacementFallback(),
                                             new DecoderReplacementFallback("-"));
                    // Reads the bytes directly from the APDU's raw bytes, not from the data node's
                    // children.
                    string resTrans = enc.GetString(_currentApduEvent.ValueBytes, firstByteIndex, nbBytes);
                    _currentApduEvent.ValueNode.AddChild(@"Select File: " + resTrans, 0);
                }
            }
        }

        /// <summary>
        /// Decoding function of the COMPACT-TLV convention used for card status information
        /// </summary>
        /// <param name="histoBytes">All historical bytes sent by the card</param>
        /// <param name="categoryNode">The node receiving the decoded elements</param>
        public void DecodeCompactTlv(byte[] histoBytes, CEventNode categoryNode)
        {
            // A category byte with nothing after it has no objects to decode.
            if (histoBytes.Length <= 1)
            {
                return;
            }

            // Index 0 is the category indicator already handled by the caller.
            var indexByte = 1;

            // The first object is tested separately for a country code or issuer identification
            // number, whose length is in its low nibble.
            var currentByte = histoBytes[indexByte];
            // High nibble 1 means country code and 2 means issuer number; any other value leaves
            // the index at 1 for the general loop.
            var countryOrIssuingCategory = currentByte >> 4;

            // Only the tag is shown for these objects; the value bytes are skipped without being
            // listed.
            switch (countryOrIssuingCategory)
            {
                case 1:
                    categoryNode.AddChild(string.Format(StringConstants.ValueByteFormat, StringConstants.TlvCountryCode, currentByte),
                                          new CEventNodeType(CEventNodeType.EEventNodeTypeBase.COMMENT), 1);
                    // Skips the tag and its value bytes: tag 0x13 at index 1 moves the index to 5.
                    indexByte += 1 + (currentByte & 0xF);
                    break;
                case 2:
                    categoryNode.AddChild(string.Format(StringConstants.ValueByteFormat, StringConstants.TlvIssuerNb, currentByte),
                                          new CEventNodeType(CEventNodeType.EEventNodeTypeBase.COMMENT), 1);
                    indexByte += 1 + (currentByte & 0xF);
                    break;
            }

            // Each branch returns the index after the object it decoded and always moves forward
            // by at least one, so the loop ends once the index reaches the array length.
            while (indexByte < histoBytes.Length)
            {
                currentByte = histoBytes[indexByte];
                // Exact tags are matched first (0x31 service data, 0x41/0x42/0x45 initial access
                // data), then tag families by high nibble, then the remaining exact tags.
                switch (currentByte)
                {
                    case 0x31:
                        indexByte = DecodeServiceData(currentByte, histoBytes, indexByte, categoryNode);
                        break;
                    case 0x41:
                    case 0x42:
                    case 0x45:
                        indexByte = DecodeInitialAccessData(currentByte, histoBytes, indexByte, categoryNode);
                        break;
                    default:
                        // High nibble 5 is card issuer data and 6 is pre-issuing data; the low
                        // nibble is their length.
                        switch (currentByte & 0xF0)
                        {
                            case 0x50:
                                indexByte = DecodeCardIssuersData(currentByte, histoBytes, indexByte, categoryNode);
                                break;
                            case 0x60:
                                indexByte = DecodePreIssuingData(currentByte, histoBytes, indexByte, categoryNode);
                                break;
                            default:
                                // Tags 0x71 to 0x73 carry one to three capability bytes; 0x81 to
                                // 0x83 carry status information.
                                switch (currentByte)
                                {
                                    case 0x71:
                                    case 0x72:
                                    case 0x73:
                                        indexByte = DecodeCardCapabilities(currentByte, histoBytes, indexByte, categoryNode);
                                        break;
                                    case 0x81:
                                    case 0x82:
                                    case 0x83:
                                        indexByte++;
                                        // The low two bits give the status layout: 0x81 has only
                                        // the life status, 0x82 only SW1 SW2, and 0x83 both. The
                                        // tag is skipped first so the helper starts at its first
                                        // value byte.
                                        indexByte = DecodeStatusInformation((currentByte & 3), histoBytes, indexByte, categoryNode);
                                        break;
                                    default:
                                        // An unknown tag is labelled as proprietary and only its
                                        // tag byte is skipped; its value bytes are then read as
                                        // following tags.
                                        categoryNode.AddChild(string.Format(StringConstants.ValueByteFormat, StringConstants.TlvPropTag, currentByte),
                                                              new CEventNodeType(CEventNodeType.EEventNodeTypeBase.COMMENT), 0);
                                        indexByte++;
                                        break;
                                }
                                break;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// nbSi selects the layout: 1 is life status only, 2 is status word only, 3 is both. The
        /// return value is the index after the bytes consumed.
        /// </summary>
        private int DecodeStatusInformation(int nbSi, byte[] histoBytes, int indexByte, CEventNode categoryNode)
        {
            // The status node is added even when no bytes remain, so the tree shows where status
            // information was expected.
            var statusNode = categoryNode.AddChild(StringConstants.StatusInfo, new CEventNodeType(CEventNodeType.EEventNodeTypeBase.COMMENT), 0);
            // No bytes left: nothing to consume and the index is returned unchanged.
            if (indexByte >= histoBytes.Length)
            {
                return indexByte;
            }

            // For nbSi 1 and 3 the first byte is the life status.
            if (nbSi != 2)
            {
                DecodeCardLifeStatus(histoBytes[indexByte++], statusNode);
            }

            // The status word is decoded only when two bytes remain; otherwise it is silently
            // skipped.
            if (nbSi > 1 && indexByte + 1 < histoBytes.Length)
            {
                var SW1 = histoBytes[indexByte++];
                var SW2 = histoBytes[indexByte++];

                //Decode the statusWord
                DecodeStatusWord(SW1, SW2, statusNode);
            } 
            // For 0x83 at index 5, bytes 6, 7 and 8 are consumed and 9 is returned.
            return indexByte;
        }

        /// <summary>
        /// Maps a life cycle status byte to a text label.
        /// </summary>
        private void DecodeCardLifeStatus(byte currentByte, CEventNode statusNode)
        {
            string valueStatus;
            // The tests run in order and the first match wins, so the more specific bit patterns
            // come first. Examples: 0x00 is none, 0x0F is termination (bits 0x0C set), 0x05 and
            // 0x07 are activated, 0x04 is deactivated, 0x03 is initialisation, 0x01 is creation,
            // 0x10 is proprietary and 0x02 falls to other.
            if ((currentByte & 0xFF) == 0)
            {
                valueStatus = StringConstants.LifeStatusNone;
            } else if ((currentByte & 0xC) == 0xC)
            {
                // Checked before the activated/deactivated tests because 0x0D and 0x0F would also
                // match them.
                valueStatus = StringConstants.LifeStatusTerminationState;
            } else if ((currentByte & 0x5) == 0x4)
            {
                valueStatus = StringConstants.LifeStatusDeactivatedState;
            } else if ((currentByte & 0x5) == 0x5)
            {
                valueStatus = StringConstants.LifeStatusActivatedState;
            } else if ((currentByte & 0x3) == 0x3)
            {
                valueStatus = StringConstants.LifeStatusInitState;
            } else if ((currentByte & 0x1) == 0x1)
            {
                valueStatus = StringConstants.LifeStatusCreationState;
            } else if ((currentByte & 0xF0) != 0)
            {
                valueStatus = StringConstants.Proprietary;
            } else
            {
                valueStatus = StringConstants.LifeStatusOther;
            }

            // The node shows the label, the byte in hex and the decoded state.
            statusNode.AddChild(string.Format(StringConstants.ValueByteExplainationColonFormat, StringConstants.LifeStatusNode, currentByte, valueStatus), new CEventNodeType(CEventNodeType.EEventNodeTypeBase.COMMENT), 1);
        }

        /// <summary>
        /// Decodes the card capabilities object; the tag says how many table bytes follow: 0x71
        /// one, 0x72 two, 0x73 three.
        /// </summary>
        private int DecodeCardCapabilities(byte currentByte, byte[] histoBytes, int indexByte, CEventNode categoryNode)
        {
            // The capabilities node groups one child node per table byte.
            var capabilityNode = categoryNode.AddChild(string.Format(StringConstants.ValueByteFormat, StringConstants.CardCapabilitiesNode, currentByte), new CEventNodeType(CEventNodeType.EEventNodeTypeBase.COMMENT), 1);

            // 0x73 implies the second table as well as the third.
            var secondTable = false;
            var thirdTable = false;
            if (currentByte == 0x72 || currentByte == 0x73)
            {
                if (currentByte == 0x73)
                {
                    thirdTable = true;
                }
                secondTable = true;
            }

            // Moves from the tag to the first table byte.
            indexByte++;

            // Reading is limited to the array bounds.
            if (indexByte < histoBytes.Length)
            {
                currentByte = histoBytes[indexByte];
            }
            // First table: selection methods in bits 8 to 4, and supported file and record
            // addressing in bits 3 to 1.
            var firstSoftwareCapTableNode = capabilityNode.AddChild(string.Format(StringConstants.ValueByteFormat, StringConstants.CardCapabilitiesFirstSoftTable, currentByte), new CEventNodeType(CEventNodeType.EEventNodeTypeBase.COMMENT), 1);

            //Manage the 5 first bits of the byte : Selection methods
            if (currentByte >> 3 > 0)
            {
                // Builds one sentence from the set bits. Full and partial DF name share a single
                // DF name suffix joined by the And text; by path, by file identifier and implicit
                // selection are separated by commas. 0xE0 gives Full, And, Partial, DfName, comma,
                // ByPath.
                var selMethodValue = new StringBuilder(StringConstants.CardCapabilitiesFirstSoftSelection);

                // nbCase counts methods already written so separators are only added between
                // entries.
                var nbCase = 0;
                if ((currentByte & 0x80) == 0x80)
                {
                    selMethodValue.Append(StringConstants.CardCapabilitiesFirstSoftFull);
                    nbCase++;
                }

                if ((currentByte & 0x40) == 0x40)
                {
                    if (nbCase > 0)
                    {
                        selMethodValue.Append(StringConstants.CardCapabilitiesFirstSoftAnd);
                    }

                    selMethodValue.Append(StringConstants.CardCapabilitiesFirstSoftPartial);
                    nbCase++;
                }

                // The DF name suffix is added once, after full and/or partial.
                if (nbCase > 0)
                {
                    selMethodValue.Append(StringConstants.CardCapabilitiesFirstSoftDfName);
                }

                // By path follows any earlier entry after a comma.
                if ((currentByte & 0x20) == 0x20)
                {
                    if (nbCase > 0)
                    {
                        selMethodValue.Append(StringConstants.CommaAndSpace);
                    }

                    selMethodValue.Append(StringConstants.CardCapabilitiesFirstSoftByPath);
                    nbCase++;
                }

                if ((currentByte & 0x10) == 0x10)
                {
                    if (nbCase > 0)
                    {
                        selMethodValue.Append(StringConstants.CommaAndSpace);
                    }

                    selMethodValue.Append(StringConstants.CardCapabilitiesFirstSoftByFileId);
                    nbCase++;
                }
                // Implicit selection is always the last entry, so it does not update the count.
                if ((currentByte & 0x8) == 0x8)
                {
                    if (nbCase > 0)
                    {
                        selMethodValue.Append(StringConstants.CommaAndSpace);
                    }

                    selMethodValue.Append(StringConstants.CardCapabilitiesFirstSoftImplicitSelection);
                }
                // A single child holds the whole selection-method sentence.
                firstSoftwareCapTableNode.AddChild(selMethodValue.ToString(), new CEventNodeType(CEventNodeType.EEventNodeTypeBase.COMMENT), 0);
            }

            //bit 3 : Short File Ids are supported
            if ((currentByte & 0x4) == 0x4)
            {
                // Bits 3 to 1 each add an independent line.
                firstSoftwareCapTableNode.AddChild(StringConstants.ShortEfSupportedNode, new CEventNodeType(CEventNodeType.EEventNodeTypeBase.COMMENT), 0);
            }

            //bit 2 : Record Identifiers supported
            if ((currentByte & 0x2) == 0x2)
            {
                firstSoftwareCapTableNode.AddChild(StringConstants.RecordIdSupportedNode, new CEventNodeType(CEventNodeType.EEventNodeTypeBase.COMMENT), 0);
            }

            //bit 1 : Record Numbers are supported
            if ((currentByte & 0x1) == 0x1)
            {
                firstSoftwareCapTableNode.AddChild(StringConstants.RecordNbSupportedNode, new CEventNodeType(CEventNodeType.EEventNodeTypeBase.COMMENT), 0);
            }

            //Consider the case when there's a second (s) (and a third (s)) table(s)
            if (secondTable)
            {
                // Second table byte follows the first.
                indexByte++;
                if (indexByte < histoBytes.Length)
                {
                    currentByte = histoBytes[indexByte];
                }

                // Second table: BER-TLV support, write behaviour, the FF tag byte flag and data
                // unit size.
                var secondSoftwareCapTableNode = capabilityNode.AddChild(string.Format(StringConstants.ValueByteFormat, StringConstants.CardCapabilitiesSecondSoftTable, currentByte), new CEventNodeType(CEventNodeType.EEventNodeTypeBase.COMMENT), 1);

                //bit 8 : BER-TLV structure or/and tags
                if (currentByte >> 7 == 1)
                {
                    secondSoftwareCapTableNode.AddChild(StringConstants.CardCapabilitiesSecondSoftBerSupported, 0);
                }

                //bit 7-6 : Behaviour of write functions
                string behaviourValue;
                // Bits 7 and 6 pick one of four write behaviours: 00 one-time write, 01
                // proprietary, 10 write OR, 11 write AND.
                if (((currentByte & 0x60) >> 5) == 0)
                {
                    //0  0 One-time write
                    behaviourValue = StringConstants.CardCapabilitiesSecondSoftOneTime;
                }
                else if (((currentByte & 0x60) >> 5) == 1)
                {
                    //0  1 Proprietary
                    behaviourValue = StringConstants.Proprietary;
                }
                else if (((currentByte & 0x60) >> 5) == 2)
                {
                    //1  0 Write OR
                    behaviourValue = StringConstants.CardCapabilitiesSecondSoftWriteOr;
                }
                else
                {
                    //1  1 Write AND
                    behaviourValue = StringConstants.CardCapabilitiesSecondSoftWriteAnd;
                }
                // Written as "label: value" through the shared format.
                secondSoftwareCapTableNode.AddChild(string.Format(StringConstants.ValueExplainationFormat, StringConstants.CardCapabilitiesSecondSoftBehaviourWrite, behaviourValue));

                //bit 4-1 : Data unit size, as a power of two quartets
                var b54321 = (byte)(currentByte & 0xF);

                // The data unit size is 2 to the power of the low nibble, in quartets: a low
                // nibble of 3 gives 8. Math.Pow returns a double, formatted with the invariant
                // culture.
                secondSoftwareCapTableNode.AddChild(string.Format(StringConstants.DataUnitSizeQuartetFormat, Math.Pow(2, b54321).ToString(CultureInfo.InvariantCulture)));

                //bit 5 : Support for value 'FF' as the first byte of a BER-TLV tag field

                var tempStr = StringConstants.BerTlvFFValididty;

                // Bit 5 (0x10) tells whether FF may start a BER-TLV tag.
                if ((currentByte & 0x10) == 0)
                {
                   tempStr += StringConstants.BerTlvFFInvalid;
                }
                else
                {
                   tempStr += StringConstants.BerTlvFFValid;
                }

                // The FF line is built from a base label plus the valid or invalid suffix.
                secondSoftwareCapTableNode.AddChild(tempStr, 0);


            }

            //Third table
            if (thirdTable)
            {
                // Third table byte follows the second.
                indexByte++;
                if (indexByte < histoBytes.Length)
                {
                    currentByte = histoBytes[indexByte];
                }
                // Third table: chaining, extended lengths and logical channel support.
                var thirdSoftwareCapTableNode = capabilityNode.AddChild(string.Format(StringConstants.ValueByteFormat, StringConstants.CardCapabilitiesThirdSoftTable, currentByte),
                                                                        new CEventNodeType(CEventNodeType.EEventNodeTypeBase.COMMENT), 1);

                // Bits 8, 7 and 6 each add an independent line.
                if (currentByte >> 7 == 1)
                {
                    thirdSoftwareCapTableNode.AddChild(StringConstants.CardCapabilitiesThirdSoftCommandChaining);
                }

                // Bit 7 is extended Lc/Le support.
                if (((currentByte >> 6) & 1) == 1)
                {
                    thirdSoftwareCapTableNode.AddChild(StringConstants.CardCapabilitiesThirdSoftExtendedLcLe);
                }

                // Bit 6 is extended length information in EF.ATR.
                if (((currentByte >> 5) & 1) == 1)
                {
                    thirdSoftwareCapTableNode.AddChild(StringConstants.CardCapabilitiesThirdSoftExtendedLengthEfAtr);
                }

                //bit 5-4 : Logical Channel Info
                if (((currentByte >> 4) & 1) == 1)
                {
                    //1: Logical channel number assigned by the card
                    thirdSoftwareCapTableNode.AddChild(StringConstants.CardCapabilitiesThirdSoftChanNumAssignmentCard);
                }
                else if (((currentByte >> 3) & 1) == 1)
                {
                    //1: Logical channel number assigned by the interface device
                    thirdSoftwareCapTableNode.AddChild(StringConstants.CardCapabilitiesThirdSoftChanNumAssignmentInternalDevice);
                }
                else
                {
                    // Bit 5 (card assigns channels) is tested before bit 4 (interface device
                    // assigns), so when both are set only the card assignment is shown.
                    thirdSoftwareCapTableNode.AddChild(StringConstants.CardCapabilitiesThirdSoftChanNumAssignmentNoChannel);
                }


                //Maximum number of logical channels
                var nbLogicalChannel = currentByte & 0x7;
                // The low three bits hold the maximum channel count minus one; 7 is shown with its
                // own constant and other values as n+1, so 0x03 gives 4.
                if (nbLogicalChannel == 0x7)
                {
                    thirdSoftwareCapTableNode.AddChild(StringConstants.CardCapabilitiesThirdSoftMaxNumberChannels + StringConstants.CardCapabilitiesThirdSoftMaxNumberChannels8, 0);
                }
                else
                {
                    // The count is appended to the label as a number.
                    thirdSoftwareCapTableNode.AddChild(StringConstants.CardCapabilitiesThirdSoftMaxNumberChannels + (nbLogicalChannel + 1), 0);
                }
            }

            // Moves past the last table byte read, so tag 0x73 at index i returns i+4.
            indexByte++;
            return indexByte;
        }

        /// <summary>
        /// Lists the pre-issuing data bytes of a 0x6N object without interpreting them.
        /// </summary>
        private int DecodePreIssuingData(byte currentByte, byte[] histoBytes, int indexByte, CEventNode categoryNode)
        {
            var preIssuingIdNode = categoryNode.AddChild(string.Format(StringConstants.ValueByteFormat, StringConstants.PreIssuingData, currentByte), new CEventNodeType(CEventNodeType.EEventNodeTypeBase.COMMENT));
            // The low nibble is the length; the loop stops early if the array ends first.
            var len = currentByte & 0xF;

            var i = 0;
            // The for header skips the tag before the first value byte is read. Tag 0x63 at index
            // 5 lists bytes 6, 7 and 8 and returns 9.
            for (indexByte++; i < len && indexByte < histoBytes.Length; indexByte++, i++)
            {
                //Write histoByte concerning Pre Issuing data
                preIssuingIdNode.AddChild(string.Format("{0:X2}", histoBytes[indexByte]), new CEventNodeType(CEventNodeType.EEventNodeTypeBase.VALUE), 1);
            }

            // Returns the index after the last byte listed, or the array length when the object
            // was cut short.
            return indexByte;
        }

        /// <summary>
        /// Lists the card issuer data bytes of a 0x5N object, in the same way as pre-issuing data.
        /// </summary>
        private int DecodeCardIssuersData(byte currentByte, byte[] histoBytes, int indexByte, CEventNode categoryNode)
        {
            var serialNumberNode = categoryNode.AddChild(string.Format(StringConstants.ValueByteFormat, StringConstants.CardIssuerData, currentByte), new CEventNodeType(CEventNodeType.EEventNodeTypeBase.COMMENT));
            // The low nibble is the byte count; listing is bounded by the array length.
            var len = currentByte & 0xF;

            var i = 0;
            for (indexByte++; i < len && indexByte < histoBytes.Length; indexByte++, i++)
            {
                //Write histoByte concerning card issuer's data
                serialNumberNode.AddChild(histoBytes[indexByte].ToString("X2"), new CEventNodeType(CEventNodeType.EEventNodeTypeBase.VALUE), 1);
            }

            return indexByte;
        }

        private int DecodeInitialAccessData(byte currentByte, byte[] histoBytes, int indexByte, CEventNode categoryNode)
        {
            // 0x41 carries one byte (a READ BINARY length), 0x42 carries two (file structure then
            // length), and 0x45 is shown only as a header and its five value bytes are skipped.
            if (currentByte == 0x41)
            {
                // The header node shows the tag with its length and the command that would read
                // the data.
                var nodeBelow = categoryNode.AddChild(string.Format(StringConstants.ValueByte2ExplainationsFormat, StringConstants.InitialAccessData, currentByte, StringConstants.Length1, StringConstants.CmdToPerformReadBinary), new CEventNodeType(CEventNodeType.EEventNodeTypeBase.COMMENT), 1);

                indexByte++;

                if (indexByte < histoBytes.Length)
                {
                    currentByte = histoBytes[indexByte];
                }

                // The length is shown in decimal, with the singular label when it is 0 or 1.
                nodeBelow.AddChild(currentByte + @" " + (currentByte > 1 ? StringConstants.BytesToRead : StringConstants.ByteToRead), new CEventNodeType(CEventNodeType.EEventNodeTypeBase.COMMENT), 1);

                indexByte++;
            }
            else if (currentByte == 0x42)
            {
                // For 0x42 the first value byte says which read command applies and the second
                // gives the length.
                var nodeBelow = categoryNode.AddChild(string.Format(StringConstants.ValueByteExplainationFormat, StringConstants.InitialAccessData, currentByte, StringConstants.Length2), new CEventNodeType(CEventNodeType.EEventNodeTypeBase.COMMENT), 1);

                indexByte++;
                if (indexByte < histoBytes.Length)
                {
                    currentByte = histoBytes[indexByte];
                }

                // Bit 8 of the first value byte selects a transparent EF (READ BINARY) instead of
                // a record-oriented EF (READ RECORD).
                if ((currentByte & 0x80) == 0x80)
                {
                    nodeBelow.AddChild(string.Format(StringConstants.ValueByteExplainationFormat, StringConstants.TransparentEf, currentByte, StringConstants.CmdToPerformReadBinary), new CEventNodeType(CEventNodeType.EEventNodeTypeBase.COMMENT), 1);
                }
                else
                {
                    nodeBelow.AddChild(string.Format(StringConstants.ValueByteExplainationFormat, StringConstants.RecordOrientedEf, currentByte, StringConstants.CmdToPerformReadRecord), new CEventNodeType(CEventNodeType.EEventNodeTypeBase.COMMENT), 1);
                }

                indexByte++;
                if (indexByte < histoBytes.Length)
                {
                    currentByte = histoBytes[indexByte];
                }
                // Same decimal length display as for 0x41.
                nodeBelow.AddChild(currentByte + @" " + (currentByte > 1 ? StringConstants.BytesToRead : StringConstants.ByteToRead), new CEventNodeType(CEventNodeType.EEventNodeTypeBase.COMMENT), 1);

                indexByte++;
            }
            else if (currentByte == 0x45)
            {
                // The five value bytes of 0x45 are not decoded.
                categoryNode.AddChild(string.Format(StringConstants.ValueByteExplainationFormat, StringConstants.InitialAccessData, currentByte, StringConstants.Length5), new CEventNodeType(CEventNodeType.EEventNodeTypeBase.COMMENT), 1);

                // Skips the tag and its five value bytes.
                indexByte += 6;
            }

            return indexByte;
        }

        /// <summary>
        /// Decodes the card service data object 0x31 and its single service byte.
        /// </summary>
        private int DecodeServiceData(byte currentByte, byte[] histoBytes, int indexByte, CEventNode categoryNode)
        {
            var valueStatus = "Card service data = " + currentByte.ToString("X2");

            // size is the number of bytes the node represents: 1 for the tag alone, 2 when the
            // service byte is present.
            var size = 1;

            indexByte++;
            if (indexByte < histoBytes.Length)
            {
                currentByte = histoBytes[indexByte];
                valueStatus = valueStatus + @" " + currentByte.ToString("X2");
                size++;
            }

            // The node label holds the tag and, when present, the service byte in hex.
            var serviceNode = categoryNode.AddChild(valueStatus, new CEventNodeType(CEventNodeType.EEventNodeTypeBase.COMMENT), size);

            // Without a service byte only implicit application selection is reported and the index
            // is left at the array end.
            if (size == 1)
            {
                serviceNode.AddChild("Card supports only the implicit application selection", 0);
            }
            else
            {
                //b8-b7 : Application selection by
                var b76 = (byte)(currentByte >> 6);
                // Bits 8 and 7 give the selection methods; 00 adds nothing, leaving the sentence
                // without a method. Service byte 0xE4 gives full and partial DF name, EF.DIR, GET
                // DATA and a card with a Master File.
                var value = "Application selection by ";
                // 11 is full and partial, 10 full only, 01 partial only.
                if (b76 == 3)
                {
                    value += "full and partial DF name";
                }
                else if (b76 == 1)
                {
                    value += "partial DF name";
                }
                else if (b76 == 2)
                {
                    value += "full DF name";
                }
                serviceNode.AddChild(value, 0);

                //b6-b5 : Presence of DOs in
                b76 = (byte)((currentByte >> 4) & 3);
                // Bits 6 and 5 say where the data objects are; this text is then extended by the
                // access service before being added.
                value = "DOs available in ";
                if (b76 == 3)
                {
                    value += " EF.DIR and EF.ATR/INFO ";
                }
                else if (b76 == 1)
                {
                    value += " EF.ATR/INFO ";
                }
                else if (b76 == 2)
                {
                    value += " EF.DIR ";
                }

                //b4-b2 : Access Service
                b76 = (byte)((currentByte >> 1) & 7);
                // Bits 4 to 2 give the access service: 4 is READ BINARY, 2 GET DATA, 0 READ
                // RECORD(S), and anything else is RFU.
                if (b76 == 4)
                {
                    value += " by the READ BINARY command (transparent structure)";
                }
                else if (b76 == 2)
                {
                    value += " by the GET DATA command (BER-TLV structure)";
                }
                else if (b76 == 0)
                {
                    value += " by the READ RECORD(S) command (record structure)";
                }
                else
                {
                    value += " (Access Service is RFU)";
                }
                serviceNode.AddChild(value, 0);

                //b1 : Master File
                if ((currentByte & 1) == 0)
                {
                    // Bit 1 clear means the card has a Master File.
                    value = "Card with Master File";
                }
                else
                {
                    value = "Card without Master File";
                }
                serviceNode.AddChild(value, 0);

                // Moves past the service byte to the next object.
                indexByte++;
            }

            // Returns the index of the next tag.
            return indexByte;
        }

        /// <summary>
        /// Decodes P1P2P3
        /// </summary>
        /// <param name="eventToDecode">The event instance to decode</param>
        public void DecodeAPDUHeader(CEvent eventToDecode)
        {
            // A new command APDU is always started here; Decode flushes any previous APDU first,
            // so this overwrites nothing still pending. The event bytes are appended at index 0 of
            // the new APDU.
            CreateApdu(eventToDecode);
            _currentApduEvent.WriteData(_currentApduEvent.NBBytes, eventToDecode.ValueBytes, eventToDecode.NBBytes);

            CEventNode apduNode;
            bool logChannelPos = false;

            // An empty send event leaves an APDU with no CLA decoding; it is still flushed later.
            if (_currentApduEvent.NBBytes <= 0) return;

            //It's the class byte if there's at least one byte
            var classByte = _currentApduEvent.ReadByte(0);

            // Bit 8 of CLA clear marks an interindustry class; bit 7 then chooses between the
            // first layout (secure messaging in bits 4-3, channel in bits 2-1) and the further
            // layout (secure messaging in bit 6, channel in bits 4-1).
            if ((classByte & 0x80) == 0)
            {
                //Industry commands
                _currentInsIsIndustryCommand = true;
                // The CLA node is the parent of all CLA detail lines.
                apduNode = _currentApduEvent.ValueNode.AddChild(@"CLA of interindustry commands: " + string.Format("{0:X2}", classByte), new CNode7816Type(CNode7816Type.EEventNodeType7816.CLA_FIELD), 1);

                //Now examine each significant bit
                if ((classByte & 0x40) == 0)
                {
                    // The first-layout details are added below, after the chaining bit.
                    logChannelPos = true;
                }
                else
                {
                    // In the further layout only bit 6 encodes secure messaging.
                    apduNode.AddChild((classByte & 0x20) == 0 ? "No secure messaging or no indication" : "Secure messaging, command header not processed", new CNode7816Type(CNode7816Type.EEventNodeType7816.CLA_FIELD), 0);

                    // Further-layout channel numbers start at 4: CLA 0x41 gives channel 5 and 0x4F
                    // gives 19.
                    var logChannelNb = 4 + (classByte & 0xF);
                    apduNode.AddChild(@"Logical channel number: " + logChannelNb, new CNode7816Type(CNode7816Type.EEventNodeType7816.CLA_FIELD), 0);
                }

                // Bit 5 (0x10) is the chaining bit in both interindustry layouts.
                apduNode.AddChild((classByte & 0x10) == 0 ? "The command is the last or only command of a chain" : "The command is not the last command of a chain", new CNode7816Type(CNode7816Type.EEventNodeType7816.CLA_FIELD), 0);
            }
            else
            {
                //Non Industry commands
                _currentInsIsIndustryCommand = false;
                // A proprietary class gets only the CLA node; DecodeInstruction will label unknown
                // INS values as proprietary.
                apduNode = _currentApduEvent.ValueNode.AddChild(@"CLA of non-interindustry commands: " + string.Format("{0:X2}", classByte), new CNode7816Type(CNode7816Type.EEventNodeType7816.CLA_FIELD), 1);
            }

            // First interindustry layout: CLA 0x0C gives header authenticated on channel 0, and
            // 0x05 gives proprietary secure messaging on channel 1.
            if (logChannelPos)
            {
                //logic channel is at the end of the Cla byte : bit0..1
                if ((classByte & 0xC) == 0)
                {
                    apduNode.AddChild("No secure messaging or no indication", new CNode7816Type(CNode7816Type.EEventNodeType7816.CLA_FIELD), 0);
                }
                else
                {
                    // Bits 4 and 3 as a two-bit value; 0 was handled by the branch above.
                    var bitValue = (classByte >> 2) & 3;
                    if (bitValue == 1)
                    {
                        apduNode.AddChild("Proprietary secure messaging format", new CNode7816Type(CNode7816Type.EEventNodeType7816.CLA_FIELD), 0);
                    }
                    else if (bitValue == 2)
                    {
                        apduNode.AddChild("Secure messaging, command header not processed", new CNode7816Type(CNode7816Type.EEventNodeType7816.CLA_FIELD), 0);
                    }
                    else if (bitValue == 3)
                    {
                        apduNode.AddChild("Secure messaging, command header authenticated", new CNode7816Type(CNode7816Type.EEventNodeType7816.CLA_FIELD), 0);
                    }
                }

                // Bits 2 and 1 give channels 0 to 3.
                var logicalChanelNb = classByte & 3;
                apduNode.AddChild(@"Logical channel number: " + logicalChanelNb, new CNode7816Type(CNode7816Type.EEventNodeType7816.CLA_FIELD), 0);
            }

            //Is it a header APDU command
            if (_currentApduEvent.NBBytes > 1)
            {
                //First hypothesis INS is the second byte : INS
                _currentIns = _currentApduEvent.ReadByte(1);

                //Decode instruction
                DecodeInstruction(_currentIns, _currentApduEvent.ValueNode);
                // The root value becomes "<type>: <instruction>" and the short value the
                // instruction label alone; DecodeStatusWord later appends the status word to the
                // same value.
                _currentApduEvent.ValueNode.Value = _currentApduEvent.ValueNode.Value + @": " + _currentApduIns;
                _currentApduEvent.ValueNode.ShortValue = _currentApduIns;

                // P1 and P2 need at least four bytes; a shorter header is marked with the header
                // error status.
                if (_currentApduEvent.NBBytes > 3)
                {
                    //Decode P1P2
                    DecodeP1P2(_currentIns, _currentApduEvent.ReadByte(2), _currentApduEvent.ReadByte(3), _currentApduEvent.ValueNode);
                }
                else
                {
                    //P1P2 Absent
                    _currentApduEvent.Status = EErrorCode.IN_7816_4_HEADER_APDU_ERROR;
                }

                //Is it a complete APDU command
                if (_currentApduEvent.NBBytes > 4)
                {
                   // Five or more bytes include P3. DecodeP3 reads the byte count, and -1 for Le
                   // records that P3 has not yet been assigned to Lc or Le; DecodeDataCard turns
                   // it into Le if response data arrives.
                   _currentLcValue = DecodeP3();
                   // With Le at -1, FlushApdu skips both length checks unless later bytes change
                   // it.
                   _currentLeValue = -1;

                    //Add P3 node
                    _currentApduEvent.ValueNode.AddChild(@"P3: " + string.Format("{0:X2}", _currentApduEvent.ValueBytes[4]), new CNode7816Type(CNode7816Type.EEventNodeType7816.P3_FIELD), 1);
                }
                else
                {
                   // No P3: all expectations are zero, so a command without data passes the Lc
                   // check in FlushApdu.
                   _currentCommandDataBytes = 0;
                   _currentLcValue = 0;
                   _currentLeValue = 0;
                }
            }
            else
            {
                //No header indicate bad apdu format
                _currentApduEvent.Status = EErrorCode.IN_7816_4_HEADER_APDU_ERROR;
            }
        }

        /// <summary>
        /// Decodes the Instruction byte and fills the APDU instruction string
        /// </summary>
        /// <param name="insByte">INS byte to decode</param>
        /// <param name="apduNode">The apdu treeList value node to add the INS node to</param>
        public void DecodeInstruction(byte insByte, CEventNode apduNode)
        {
            // Each INS value maps to a label; odd and even codes of the same command often share
            // one label. The label is kept in _currentApduIns for the caller as well as shown in
            // the INS node.
            switch (insByte)
            {
                case 0x04:
                    _currentApduIns = StringConstants.DeactivateFile;
                    break;
                case 0x06:
                    _currentApduIns = StringConstants.DeactivateRecord;
                    break;
                case 0x08:
                    _currentApduIns = StringConstants.ActivateRecord;
                    break;
                case 0x0C:
                    _currentApduIns = StringConstants.EraseRecord;
                    break;
                case 0x0E:
                case 0x0F:
                    _currentApduIns = StringConstants.EraseBinary;
                    break;
                case 0x10:
                    _currentApduIns = StringConstants.PerformScqlOperation;
                    break;
                case 0x12:
                    _currentApduIns = StringConstants.PerformTransactionOperation;
                    break;
                case 0x14:
                    _currentApduIns = StringConstants.PerformUserOperation;
                    break;
                case 0x20:
                case 0x21:
                    _currentApduIns = StringConstants.Verify;
                    break;
                case 0x22:
                    _currentApduIns = StringConstants.ManageSecurityEnvironment;
                    break;
                case 0x24:
                case 0x25:
                    _currentApduIns = StringConstants.ChangeReferenceData;
                    break;
                case 0x26:
                    _currentApduIns = StringConstants.DisableVerificationRequirement;
                    break;
                case 0x28:
                    _currentApduIns = StringConstants.EnableVerificationRequirement;
                    break;
                case 0x2A:
                case 0x2B:
                    _currentApduIns = StringConstants.PerformSecurityOperation;
                    break;
                case 0x2E:
                case 0x2F:
                    _currentApduIns = StringConstants.PerformBiometricOperation;
                    break;
                case 0x2C:
                case 0x2D:
                    _currentApduIns = StringConstants.ResetRetryCounter;
                    break;
                case 0x40:
                case 0x41:
                    _currentApduIns = StringConstants.ApplicationManagementRequest;
                    break;
                case 0x44:
                    _currentApduIns = StringConstants.ActivateFile;
                    break;
                case 0x32:
                case 0x33:
                    _currentApduIns = StringConstants.Compare;
                    break;
                case 0x34:
                case 0x35:
                    _currentApduIns = StringConstants.GetAttribute;
                    break;
                case 0x46:
                case 0x47:
                    _currentApduIns = StringConstants.GenerateAsymetricKeyPair;
                    break;
                case 0x70:
                    _currentApduIns = StringConstants.ManageChannel;
                    break;
                case 0x82:
                    _currentApduIns = StringConstants.ExternalMutualAuthenticate;
                    break;
                case 0x84:
                    _currentApduIns = StringConstants.GetChallenge;
                    break;
                case 0x86:
                case 0x87:
                    _currentApduIns = StringConstants.GeneralAuthenticate;
                    break;
                case 0x88:
                    _currentApduIns = StringConstants.InternalAuthenticate;
                    break;
                case 0xA0:
                case 0xA1:
                    _currentApduIns = StringConstants.SearchBinary;
                    break;
                case 0xA2:
                    _currentApduIns = StringConstants.SearchRecord;
                    break;
                case 0xA4:
                    _currentApduIns = StringConstants.SelectFile;
                    break;
                case 0xA5:
                    _currentApduIns = StringConstants.SelectData;
                    break;
                case 0xB0:
                case 0xB1:
                    _currentApduIns = StringConstants.ReadBinary;
                    break;
                case 0xB2:
                case 0xB3:
                    _currentApduIns = StringConstants.ReadRecord;
                    break;
                case 0xC0:
                    _currentApduIns = StringConstants.GetResponse;
                    break;
                case 0xC2:
                case 0xC3:
                    _currentApduIns = StringConstants.Envelope;
                    break;
                case 0xCA:
                case 0xCB:
                    _currentApduIns = StringConstants.GetData;
                    break;
                case 0xCC:
                case 0xCD:
                    _currentApduIns = StringConstants.GetNextData;
                    break;
                case 0xCF:
                    _currentApduIns = StringConstants.ManageData;
                    break;
                case 0xD0:
                case 0xD1:
                    _currentApduIns = StringConstants.WriteBinary;
                    break;
                case 0xD2:
                    _currentApduIns = StringConstants.WriteRecord;
                    break;
                case 0xD6:
                case 0xD7:
                    _currentApduIns = StringConstants.UpdateBinary;
                    break;
                case 0xD8:
                case 0xD9:
                    _currentApduIns = StringConstants.PutNextData;
                    break;
                case 0xDA:
                case 0xDB:
                    _currentApduIns = StringConstants.PutData;
                    break;
                case 0xDE:
                case 0xDF:
                    _currentApduIns = StringConstants.UpdateData;
                    break;
                case 0xDC:
                case 0xDD:
                    _currentApduIns = StringConstants.UpdateRecord;
                    break;
                case 0xE0:
                    _currentApduIns = StringConstants.CreateFile;
                    break;
                case 0xE2:
                    _currentApduIns = StringConstants.AppendRecord;
                    break;
                case 0xE4:
                    _currentApduIns = StringConstants.DeleteFile;
                    break;
                case 0xE6:
                    _currentApduIns = StringConstants.TerminateDf;
                    break;
                case 0xE8:
                    _currentApduIns = StringConstants.TerminateEf;
                    break;
                case 0xEA:
                case 0xEB:
                    _currentApduIns = StringConstants.LoadApplication;
                    break;
                case 0xEC:
                case 0xED:
                    _currentApduIns = StringConstants.RemoveApplication;
                    break;
                case 0xFE:
                    _currentApduIns = StringConstants.TerminateCardUsage;
                    break;
                default:
                    if (_currentInsIsIndustryCommand) //Described by ISO 7816-4 in par. 5.1.2
                    {
                        _currentApduIns = StringConstants.Rfu;
                    }
                    else
                    {
                        _currentApduIns = StringConstants.ProprietaryCommand;
                    }
                    break;
            }

            // The INS node shows the byte in hex and the label chosen above.
            apduNode.AddChild(@"INS = " + string.Format("{0:X2}", insByte) + @": " + _currentApduIns, new CNode7816Type(CNode7816Type.EEventNodeType7816.INS_FIELD), 1);
        }

        /// <summary>
        /// Decodes the P3 byte
        /// </summary>
        /// <returns>Returns the amount of bytes indicated by P3 (csely : Le if no exchange, Lc if exchange)</returns>
        private int DecodeP3()
        {
            var p3Value = 0;
            // Only exactly 5 and 7 header bytes are handled; any other count returns 0.
            switch (_currentApduEvent.NBBytes)
            {
                // Five bytes: P3 is a short Le where 00 means 256, so 00 00 00 00 10 gives 16 and
                // a P3 of 00 gives 256.
                case 5:
                    //There is no exchange, Lc is null, P3 indicates the data length exptected as output (Le)
                    p3Value = _currentApduEvent.ValueBytes[4] != 0 ? _currentApduEvent.ValueBytes[4] : 256;
                    break;
                // Seven bytes with P3 00 are read as an extended length in bytes 5 and 6,
                // big-endian: 00 01 00 gives 256. A non-zero P3 with seven bytes returns 0.
                case 7:
                    //There is exchange, P3 is indicates input length, unless it's zero, then next two bytes are Le
                    if (_currentApduEvent.ValueBytes[4] == 0)
                    {
                        //Extended length
                        p3Value = _currentApduEvent.ValueBytes[5] * 256 + _currentApduEvent.ValueBytes[6];
                    }
                    break;
            }

            // The result is stored as the current Lc by DecodeAPDUHeader.
            return p3Value;
        }

        /// <summary>
        /// Decodes APDU's P1P2 bytes and places the decoding in the apduNode
        /// </summary>
        /// <param name="insByte">The apdu's INS byte</param>
        /// <param name="p1">The apdu's p1 byte</param>
        /// <param name="p2">The apdu's p2 byte</param>
        /// <param name="apduNode">The apdu node added to the 7816_4 global node</param>
        private void DecodeP1P2(byte insByte, byte p1, byte p2, CEventNode apduNode)
        {
            // p2Value stays empty for commands that only decode P1; callers test it before adding
            // a P2 child.
            string p1Value = "", p2Value = "";
            // The P1 and P2 nodes are added for every instruction, whether or not their meaning is
            // decoded below.
            var p1Node = apduNode.AddChild(@"P1: " + string.Format("{0:X2}", p1), new CNode7816Type(CNode7816Type.EEventNodeType7816.P1_TYPEFIELD), 1);
            var p2Node = apduNode.AddChild(@"P2: " + string.Format("{0:X2}", p2), new CNode7816Type(CNode7816Type.EEventNodeType7816.P2_TYPEFIELD), 1);

            // Cleared for every command so the ASCII translation only follows the SELECT whose P1
            // requested it.
            _mustTranslateDataFieldInAscii = false;

            switch (insByte)
            {
                // SELECT FILE. The first chain names the selection kind from the highest of bits
                // 0x10, 0x08 and 0x04, or file identifier when the upper six bits are clear; the
                // second chain appends the detail from the low bits. P1 08 gives selection by path
                // plus select from the MF, and P1 00 gives file identifier plus select MF, DF or
                // EF.
                case 0xA4: //Table 48: P1-P2 coding for SELECT FILE (Section 7.3.1)
                    var p2P1CmdStr = "File or DO Occurrence: "; //Occurrence of P1-P2 command
                    var p2RDFReqStr = "Response data field requirements: "; //Occurrence of response data field requirement field

                    // Path and DF-name selection also set the ASCII flag used by TranslateData.
                    if ((p1 & 0x10) == 0x10)
                    {
                        p1Value = "Selection of DO: ";
                    }
                    else if ((p1 & 0x8) == 0x8)
                    {
                        p1Value = "Selection by path: ";
                        _mustTranslateDataFieldInAscii = true; //The SELECT FILE data field is displayed in ASCII
                    }
                    else if ((p1 & 0x4) == 0x4)
                    {
                        p1Value = "Selection by DF name";
                        _mustTranslateDataFieldInAscii = true; //The SELECT FILE data field is displayed in ASCII
                    }
                    else if ((p1 & 0xFC) == 0)
                    {
                        p1Value = "Selection by file identifier: ";
                    }
                    else
                    {
                        p1Value = StringConstants.Rfu;
                    }

                    // Detail tests also run in order; a DF-name P1 of 0x04 matches none of them
                    // and keeps only its first part.
                    if ((p1 & 0x13) == 0x10)
                    {
                        p1Value = p1Value + "Select a DO in the current template";
                    }
                    else if ((p1 & 0x13) == 0x13)
                    {
                        p1Value = p1Value + "Select the parent DO of the constructed DO setting the current template";
                    }
                    else if ((p1 & 0x0B) == 0x08)
                    {
                        p1Value = p1Value + "Select from the MF";
                    }
                    else if ((p1 & 0x0B) == 0x09)
                    {
                        p1Value = p1Value + "Select from the current DF";
                    }
                    else if ((p1 & 0x0F) == 0)
                    {
                        p1Value = p1Value + "Select MF, DF or EF";
                    }
                    else if ((p1 & 0x0F) == 1)
                    {
                        p1Value = p1Value + "Select child DF";
                    }
                    else if ((p1 & 0x0F) == 2)
                    {
                        p1Value = p1Value + "Select EF under the current DF";
                    }
                    else if ((p1 & 0x0F) == 3)
                    {
                        p1Value = p1Value + "Select parent DF of the current DF";
                    }

                    // P2 bits 2-1 give the occurrence and bits 4-3 the response template; each is
                    // shown on its own line under P2.
                    if ((p2 & 0x3) == 0)
                    {
                        p2P1CmdStr += "First or only occurrence";
                    }
                    else if ((p2 & 0x3) == 1)
                    {
                        p2P1CmdStr += "Last occurrence";
                    }
                    else if ((p2 & 0x3) == 2)
                    {
                        p2P1CmdStr += "Next occurrence";
                    }
                    else if ((p2 & 0x3) == 3)
                    {
                        p2P1CmdStr += "Previous occurrence";
                    }

                    // 0x0C means no response data without Le, or proprietary data with Le.
                    if ((p2 & 0xC) == 0)
                    {
                        p2RDFReqStr += "Return FCI template, optional use of FCI tag and length";
                    }
                    else if ((p2 & 0xC) == 4)
                    {
                        p2RDFReqStr += "Return CP template, mandatory use of CP tag and length";
                    }
                    else if ((p2 & 0xC) == 8)
                    {
                        p2RDFReqStr += "Return FMD template, mandatory use of FMD tag and length (files)";
                    }
                    else if ((p2 & 0xC) == 0xC)
                    {
                        p2RDFReqStr += "No response data if Le field absent, or proprietary if Le field present";
                    }
                    else
                    {
                        p2RDFReqStr += StringConstants.Rfu;
                    }

                    // P1 gets one line; P2 gets the occurrence line and the response line.
                    p1Node.AddChild(p1Value, 0);
                    p2Node.AddChild(p2P1CmdStr, 0);
                    p2Node.AddChild(p2RDFReqStr, 0);
                    break;
                // MANAGE CHANNEL: P1 00 opens and 80 closes; P2 00 uses the channel from the
                // response or the CLA, and 01 to 13 (hex) names the channel.
                case 0x70: //MANAGE CHANNEL
                    // Any other P1/P2 combination is labelled RFU.
                    if (p1 == 0 && p2 == 0)
                    {
                        p1Value = "Opens a logical channel to be numbered in the response data field";
                    }
                    else if (p1 == 0 && p2 > 0 && p2 <= 0x13)
                    {
                        p1Value = "Opens the logical channel numbered in P2";
                    }
                    else if (p1 == 0x80 && p2 == 0)
                    {
                        p1Value = "Closes the logical channel numbered in CLA (other than the basic channel)";
                    }
                    else if (p1 == 0x80 && p2 > 0 && p2 <= 0x13)
                    {
                        p1Value = "Closes the logical channel numbered in P2";
                    }
                    else
                    {
                        p1Value = StringConstants.Rfu;
                    }

                    p1Node.AddChild(p1Value, 0);
                    break;
                //Table 71: Coding of parameters P1 and P2 for READ BINARY, UPDATE BINARY, SEARCH BINARY and ERASE BINARY commands
                case 0xB0:
                // Binary commands share one P1-P2 coding; bit 1 of INS selects the even-INS offset
                // form or the odd-INS file identifier form.
                case 0xB1:
                case 0xD0:
                case 0xD1:
                case 0xD6:
                case 0xD7:
                case 0xA0:
                case 0xA1:
                case 0x0E:
                case 0x0F:
                    // Even INS with P1 bit 8 set: a short EF identifier in bits 5-1 and the offset
                    // in P2, so P1 81 P2 10 gives EF 1, offset 16. With bit 8 clear, P1-P2 is a
                    // 15-bit offset: P1 01 P2 00 gives 256.
                    if ((insByte & 1) == 0)
                    {
                        if ((p1 & 0x80) == 0x80)
                        {
                            p1Value = "Short EF identifier: " + (p1 & 0x1F);
                            p2Value = "Offset in the EF: " + p2;
                        }
                        else if ((p1 & 0x80) == 0)
                        {
                            // BitConverter reads {p2, p1} in host byte order, so on little-endian
                            // hosts P1 is the high byte.
                            p1Value = "Offset in the current EF (seven bits in P1, P2): " + BitConverter.ToInt16(new[] { p2, p1 }, 0);
                        }
                        else
                        {
                            p1Value = StringConstants.Rfu;
                        }
                    }
                    else
                    {
                        // Odd INS: 00 00 means the current EF, anything else is a two-byte file
                        // identifier built the same way.
                        if (p1 == 0 && p2 == 0)
                        {
                            p1Value = "Current EF";
                        }
                        else
                        {
                            p1Value = "EF identifier (P1-P2): " + BitConverter.ToInt16(new[] { p2, p1 }, 0);
                        }
                    }

                    p1Node.AddChild(p1Value, 0);
                    // Only the short-EF form produces a separate P2 line.
                    if (!string.IsNullOrEmpty(p2Value))
                    {
                        p2Node.AddChild(p2Value, 0);
                    }

                    break;
                //Table 66: Coding of parameters P1-P2 for READ RECORD(S), APPEND RECORD, UPDATE RECORD, SEARCH RECORD commands
                case 0xB2:
                // Record commands share the P1 rendering and the EF reference in P2 bits 8-4; bits
                // 3-1 are decoded per INS below.
                case 0xB3:
                case 0xD2:
                case 0x06:
                case 0xDC:
                case 0xDD:
                case 0xE2:
                case 0x08:
                case 0xA2:
                case 0x0C:
                    string efValue;

                    // P1 FF is RFU, any other non-zero P1 is shown in decimal, and 00 leaves the
                    // text empty for the per-INS code to fill in.
                    if (p1 == 0xFF)
                    {
                        p1Value = StringConstants.Rfu;
                    }
                    else if (p1 != 0)
                    {
                        p1Value = p1.ToString(CultureInfo.InvariantCulture);
                    }

                    // P2 bits 8-4 all clear means the current EF, all set is RFU, otherwise they
                    // are a short EF identifier: P2 0C gives EF 1.
                    if ((p2 & 0xF8) == 0)
                    {
                        efValue = "Current EF";
                    }
                    else if ((p2 & 0xF8) == 0xF8)
                    {
                        efValue = StringConstants.Rfu;
                    }
                    else
                    {
                        efValue = "Short EF identifier: " + (p2 >> 3).ToString(CultureInfo.InvariantCulture);
                    }

                    // Each record command turns P1 into a sentence and decodes P2 bits 3-1 in its
                    // own way.
                    switch (insByte)
                    {
                        // READ RECORD(S): bit 3 says whether P1 is a record number or an
                        // identifier, and bits 3-1 give the read mode. P1 02 P2 0C gives record 2
                        // and "Read record P1".
                        case 0xB2:
                        case 0xB3:
                            if (p1 == 0)
                            {
                                p1Value = "Current Record";
                            }
                            else
                            {
                                p1Value = "Record number or identifier: " + p1Value;
                            }

                            // The prefix set here is completed by the mode text from the switch
                            // below.
                            if ((p2 & 0x4) == 0)
                            {
                                p2Value = "Record identifier in P1: ";
                            }
                            else
                            {
                                p2Value = "Record number in P1: ";
                            }

                            switch (p2 & 0x7)
                            {
                                case 0:
                                    p2Value += "Read first occurrence";
                                    break;
                                case 1:
                                    p2Value += "Read last occurrence";
                                    break;
                                case 2:
                                    p2Value += "Read next occurrence";
                                    break;
                                case 3:
                                    p2Value += "Read previous occurrence";
                                    break;
                                case 4:
                                    p2Value += "Read record P1";
                                    break;
                                case 5:
                                    p2Value += "Read all records from P1 up to the last";
                                    break;
                                case 6:
                                    p2Value += "Read all records from the last up to P1";
                                    break;
                                default:
                                    p2Value += StringConstants.Rfu;
                                    break;
                            }

                            break;
                        // WRITE RECORD: bits 2-1 choose first, last, next or previous record.
                        case 0xD2:
                            if (p1 == 0)
                            {
                                p1Value = "Current Record";
                            }
                            else
                            {
                                p1Value = "Record number: " + p1Value;
                            }

                            // The default case cannot be reached because two bits give only four
                            // values.
                            switch (p2 & 0x3)
                            {
                                case 0:
                                    p2Value = "First record";
                                    break;
                                case 1:
                                    p2Value = "Last record";
                                    break;
                                case 2:
                                    p2Value = "Next Record";
                                    break;
                                case 3:
                                    p2Value = "Previous Record";
                                    break;
                                default:
                                    p2Value = StringConstants.Rfu;
                                    break;
                            }

                            break;
                        // UPDATE RECORD: the even INS uses bits 3-1 values 0 to 3 for record
                        // position; the odd INS uses 4 to 7 for how data is combined. Other values
                        // are RFU.
                        case 0xDC:
                        case 0xDD:
                            if (p1 == 0)
                            {
                                p1Value = "Current Record";
                            }
                            else
                            {
                                p1Value = "Record number: " + p1Value;
                            }

                            // Only the INS byte chooses which meaning of P2 is applied.
                            if (insByte == 0xDC)
                            {
                                switch (p2 & 0x7)
                                {
                                    case 0:
                                        p2Value = "First record";
                                        break;
                                    case 1:
                                        p2Value = "Last record";
                                        break;
                                    case 2:
                                        p2Value = "Next Record";
                                        break;
                                    case 3:
                                        p2Value = "Previous Record";
                                        break;
                                    default:
                                        p2Value = StringConstants.Rfu;
                                        break;
                                }
                            }
                            else
                            {
                                // Odd-INS update: 4 replace, 5 AND, 6 OR, 7 XOR.
                                switch (p2 & 0x7)
                                {
                                    case 4:
                                        p2Value = "Replace";
                                        break;
                                    case 5:
                                        p2Value = "Logical AND";
                                        break;
                                    case 6:
                                        p2Value = "Logical OR";
                                        break;
                                    case 7:
                                        p2Value = "Logical XOR";
                                        break;
                                    default:
                                        p2Value = StringConstants.Rfu;
                                        break;
                                }
                            }

                            break;
                        // APPEND RECORD: P1 must be 00. P2 bits 3-1 other than 0 are RFU;
                        // otherwise p2Value stays empty and an empty P2 line is added.
                        case 0xE2:
                            p1Value = p1 != 0 ? "Invalid" : "00";

                            // Only the low three bits are checked; the EF reference in the upper
                            // bits is shown through efValue.
                            if ((p2 & 0x7) != 0)
                            {
                                p2Value = StringConstants.Rfu;
                            }

                            break;
                        // SEARCH RECORD: the P2 prefix comes from bit 3 and values 6 and 7 of bits
                        // 3-1; values 0 to 5 add a direction, while 6 and 7 keep the prefix alone.
                        case 0xA2:
                            if (p1 == 0)
                            {
                                p1Value = "Current Record";
                            }
                            else
                            {
                                p1Value = "Record number or identifier: " + p1Value;
                            }

                            // With bit 3 clear the search is by identifier; with it set 7 is
                            // proprietary, 6 enhanced, and the rest by record number.
                            p2Value = (p2 & 0x4) == 0 ? "Simple search with record identifier in P1: " : ((p2 & 0x7) == 0x7
                                ? "Proprietary search"
                                : ((p2 & 0x7) == 0x6 ? "Enhanced Search" : "Simple search with record number in P1: "));

                            // Direction text for values 0 to 5 only.
                            switch (p2 & 0x7)
                            {
                                case 0:
                                    p2Value += "Forward from first occurrence";
                                    break;
                                case 1:
                                    p2Value += "backward from last occurrence";
                                    break;
                                case 2:
                                    p2Value += "Forward from next occurrence";
                                    break;
                                case 3:
                                    p2Value += "Backward from previous occurrence";
                                    break;
                                case 4:
                                    p2Value += "Forward from P1";
                                    break;
                                case 5:
                                    p2Value += "Backward from P1";
                                    break;
                            }
                            break;
                        // DEACTIVATE RECORD accepts only bits 3-1 = 4; everything else is RFU.
                        case 0x06:
                            p1Value = "Record number: " + p1Value;
                            if ((p2 & 0x7) == 4)
                            {
                                p2Value += "Deactivate record P1";
                            }
                            else
                            {
                                p2Value += StringConstants.Rfu;
                            }
                            break;
                        // ERASE RECORD(S): 4 erases record P1 and 5 erases from P1 to the last
                        // record.
                        case 0x0C:
                            p1Value = "Record number: " + p1Value;
                            switch (p2 & 0x7)
                            {
                                case 4:
                                    p2Value += "Erase record P1";
                                    break;
                                case 5:
                                    p2Value += "Erase all records from p1 up to the last";
                                    break;
                                default:
                                    p2Value += StringConstants.Rfu;
                                    break;
                            }
                            break;
                        // ACTIVATE RECORD accepts only bits 3-1 = 4.
                        case 0x08:
                            p1Value = "Record number: " + p1Value;
                            if ((p2 & 0x7) == 4)
                            {
                                p2Value += "Activate record P1";
                            }
                            else
                            {
                                p2Value += StringConstants.Rfu;
                            }
                            break;
                    }

                    // P2 gets the EF reference line followed by the mode line.
                    p1Node.AddChild(p1Value, 0);
                    p2Node.AddChild(efValue, 0);
                    p2Node.AddChild(p2Value, 0);

                    break;
                // SELECT DATA: P1 below F0 is an instance number and F0 to F4 select relative
                // occurrences; P2 must have bits 8-4 clear and its low bits choose what to return.
                case 0xA5: //SELECT DATA
                    // Instance numbers are shown in hex.
                    if (p1 < 0xF0)
                    {
                        p1Value = "Occurrence number of an instance: " + string.Format("{0:X2}", p1);
                    }
                    else if (p1 == 0xF0)
                    {
                        p1Value = "Select first occurrence of a DO";
                    }
                    else if (p1 == 0xF1)
                    {
                        p1Value = "Select next occurrence or next DO";
                    }
                    else if (p1 == 0xF2)
                    {
                        p1Value = "Select previous occurrence or previous DO";
                    }
                    else if (p1 == 0xF3)
                    {
                        p1Value = "Select last occurrence of a DO";
                    }
                    else if (p1 == 0xF4)
                    {
                        p1Value = "Select one generation below the DO which nests the constructed DO setting the current template";
                    }
                    else
                    {
                        p1Value = StringConstants.Rfu;
                    }

                    // Bit 1 is checked before bits 3-2, so when it is set the tag-list choices are
                    // not shown.
                    if ((p2 & 0xF8) != 0)
                    {
                        p2Value = StringConstants.Rfu;
                    }
                    else if ((p2 & 0x1) == 0x1)
                    {
                        p2Value = "Return the data control Information (DO'62'), ";
                    }
                    else if ((p2 & 0x6) == 0x2)
                    {
                        p2Value = "Return the taglist of the current template (DO'5C')(DIR function)";
                    }
                    else if ((p2 & 0x6) == 0x4)
                    {
                        p2Value = "Return the taglist of the current template (DO'5C')(VIEW function)";
                    }
                    else if ((p2 & 0x6) == 0x6)
                    {
                        p2Value = "Return the taglist of the current template (DO'5C')(DIR function)\nfollowed by the taglist of the current template (DO'5C')(VIEW function)";
                    }

                    p1Node.AddChild(p1Value, 0);
                    p2Node.AddChild(p2Value, 0);
                    break;

                //Table 73: Coding of parameters P1 and P2 for GET DATA, PUT DATA and UPDATE DATA commands
                case 0xCA:
                // Even-INS data commands: P1 00 takes the tag from P2 (00 dumps a file, 01 to FE
                // is a one-byte BER-TLV tag, FF means all DOs); P1 01 is proprietary, 02 a
                // SIMPLE-TLV tag, and P1 and P2 both at least 1F form a two-byte tag.
                case 0xCC:
                case 0xDA:
                case 0xD8:
                case 0xDE:
                    // Only P1 gets a line here; other combinations leave it empty.
                    if (p1 == 0 && p2 == 0)
                    {
                        p1Value = "Used to dump a file";
                    }
                    else if (p1 == 0 && p2 >= 0x01 && p2 <= 0xFE)
                    {
                        p1Value = "BER-TLV tag in P2";
                    }
                    else if (p1 == 0 && p2 >= 0xFF)
                    {
                        // For P2 FF the read INS codes (CA, CC) and the write ones get different
                        // texts.
                        if (insByte == 0xCA || insByte == 0xCC)
                        {
                            p1Value = "Used for obtaining all DOs of the current template";
                        }
                        else
                        {
                            p1Value = "Used for indicating that the command data field is a concatenation of DOs to be added to the current template\n, or processed if present in the current object range";
                        }
                    }
                    else if (p1 == 1)
                    {
                        p1Value = StringConstants.Proprietary;
                    }
                    else if (p1 == 2)
                    {
                        p1Value = "SIMPLE-TLV tag in P2";
                    }
                    else if (p1 >= 0x1F && p1 <= 0xFF && p2 >= 0x1F && p2 <= 0xFF)
                    {
                        // Two-byte tags need both bytes at least 1F.
                        p1Value = "BER-TLV tag in P1-P2 (two bytes)";
                    }

                    p1Node.AddChild(p1Value, 0);
                    break;
                case 0xCB:
                // Odd-INS data commands identify a file in P1-P2: 00 00 means the data field names
                // the target, 00 with P2 01 to 1E is a short EF identifier (P2 05 gives EF 5), and
                // 3F FF is the current DF.
                case 0xCD:
                case 0xDB:
                case 0xD9:
                case 0xDF:
                    // Any other combination is a two-byte file identifier.
                    if (p1 == 0 && p2 == 0)
                    {
                        p1Value = "Target defined by the data field";
                    }
                    else if (p1 == 0 && (p2 & 0xE0) == 0 && (p2 & 0x1F) != 0 && (p2 & 0x1F) != 0x1F)
                    {
                        // The identifier is P2 bits 5-1; the test above excludes 00 and 1F.
                        p1Value = "Short EF identifier: " + (p2 & 0x1F);
                    }
                    else if (p1 == 0x3F && p2 == 0xFF)
                    {
                        p1Value = "Current DF";
                    }
                    else
                    {
                        p1Value = "File Identifier in P1-P2 (two bytes)";
                    }

                    p1Node.AddChild(p1Value, 0);
                    break;
                // COMPARE: only INS 33 is decoded here. P1 picks binary, record or data
                // comparison, and P2 values 0 to 6 pick the comparison rule; other P2 values are
                // left to the application.
                case 0x33: //COMPARE
                    if (p1 == 0)
                    {
                        p1Value = "COMPARE BINARY";
                    }else if (p1 == 1)
                    {
                        p1Value = "COMPARE RECORD";
                    } else if (p1 == 2)
                    {
                        p1Value = "COMPARE DATA";
                    } else
                    {
                        p1Value = StringConstants.Rfu;
                    }
                    // P2 00 means an object identifier in the data field defines the comparison.
                    if (p2 == 0)
                    {
                        p2Value = "The comparison is defined by an OID DO'06' in the data field";
                    } else if (p2 == 1)
                    {
                        p2Value = "The values shall be equal";
                    } else if (p2 == 2)
                    {
                        p2Value = "The reference data value shall be higher than the target DO's value";
                    } else if (p2 == 3)
                    {
                        p2Value = "The reference data value shall be smaller than the target DO's value";
                    } else if (p2 == 4)
                    {
                        p2Value = "The reference string value shall be different from the target DO's value";
                    } else if (p2 == 5)
                    {
                        p2Value = "The reference value shall be within the value range defined by the command";
                    } else if (p2 == 6)
                    {
                        p2Value = "The reference value shall not be within the value range defined by the command";
                    } else
                    {
                        p2Value = "The meaning of the value is defined by the current application";
                    }

                    p1Node.AddChild(p1Value, 0);
                    p2Node.AddChild(p2Value, 0);
                    break;
                // MANAGE DATA: the P1 coding is the same as SELECT DATA, written in decimal (240
                // to 244 are F0 to F4); P2 is a data life cycle byte.
                case 0xCF: //MANAGE DATA
                    if (p1 < 240)
                    {
                        p1Value = "Occurrence number of an instance: " + string.Format("{0:X2}", p1);
                    } else if (p1 == 240)
                    {
                        p1Value = "Select first occurrence of a DO";
                    } else if (p1 == 241)
                    {
                        p1Value = "Select next occurrence or next DO";
                    } else if (p1 == 242)
                    {
                        p1Value = "Select previous occurrence or previous DO";
                    } else if (p1 == 243)
                    {
                        p1Value = "Select last occurrence of a DO";
                    } else if (p1 == 244)
                    {
                        p1Value = "Select one generation below the DO which nests the constructed DO setting the current template";
                    } else
                    {
                        p1Value = StringConstants.Rfu;
                    }

                    // Prefix that the life cycle state is appended to.
                    p2Value = "Data life cycle: ";

                    // 00, 01 and 03 are matched exactly; other values are tested by bit pattern,
                    // activated before terminated.
                    switch (p2)
                    {
                        case 0:
                            p2Value += StringConstants.NoInformationGiven;
                            break;
                        case 1:
                            p2Value += StringConstants.LifeStatusCreationState;
                            break;
                        case 3:
                            p2Value += StringConstants.LifeStatusInitState;
                            break;
                        default:
                            // 0x05 and 0x07 match activated before the terminated test.
                            if ((p2 & 0x5) == 0x5)
                            {
                                p2Value += "Operational state (activated)";
                            } else if ((p2 & 0xC) == 12)
                            {
                                p2Value += "Terminal state";
                            } else if ((p2 & 0xF0) != 0)
                            {
                                p2Value = "Proprietarty";
                            } else
                            {
                                p2Value = StringConstants.Rfu;
                            }
                            break;
                    }

                    p1Node.AddChild(p1Value, 0);
                    p2Node.AddChild(p2Value, 0);
                    break;
                // Security commands: per-INS P1 rules run first, then two shared decodings,
                // controlled by the flags below, replace P2 (and P1) with generic texts.
                case 0x88: //INTERNAL AUTHENTICATE
                case 0x84: //GET CHALLENGE
                case 0x82: //EXTERNAL AUTHENTICATE
                case 0x86:
                case 0x87: //GENERAL AUTHENTICATE
                case 0x20:
                case 0x21: //Table 46: Coding of P1 and P2 for VERIFY, CHANGE REFERENCE DATA and RESET RETRY COUNTER commands (Section 7.1.1)
                case 0x25:
                case 0x24:
                case 0x28:
                case 0x26:
                case 0x2C:
                case 0x2D:
                case 0x22: //MANAGE SECURITY ENVIRONMENT
                    // When true, P2 is rendered as a global or specific reference data number
                    // after the per-INS step.
                    var globalSpecReferenceData = true;
                    // When true, P1 is rendered as an algorithm reference after the per-INS step.
                    // INS codes that clear neither flag, including MANAGE SECURITY ENVIRONMENT and
                    // the authenticate commands, have both generic decodings applied after their
                    // own text.
                    var noInfo = true;
                    // Only MANAGE SECURITY ENVIRONMENT sets this, adding a separate function line
                    // under P1.
                    string functionValue = null;
                    // The per-INS cases set P1 text and clear the flag for the generic decoding
                    // they do not need.
                    switch (insByte)
                    {
                        case 0x20:
                        case 0x21:
                            // VERIFY: P1 00 is normal use and FF resets the verification status.
                            if (p1 == 0)
                            {
                                p1Value = "Normal operation";
                            }
                            else if (p1 == 0xFF)
                            {
                                p1Value = "The command shall set the verification status of the relevant reference data as 'not verified'";
                            }
                            else
                            {
                                p1Value = StringConstants.Rfu;
                            }
                            noInfo = false;
                            break;
                        case 0x24:
                        case 0x25:
                            // CHANGE REFERENCE DATA accepts P1 00 or 01; P1 text stays empty for
                            // those.
                            if (p1 != 0 && p1 != 1)
                            {
                                p1Value = StringConstants.Rfu;
                            }
                            noInfo = false;
                            break;
                        case 0x28:
                            if (p1 != 0 && p1 != 1)
                            {
                                p1Value = StringConstants.Rfu;
                            }
                            noInfo = false;
                            break;
                        case 0x26:
                            // DISABLE VERIFICATION REQUIREMENT: a P1 of 100xxxxx carries a
                            // reference data number in bits 5-1, so P1 83 gives 3.
                            if ((p1 & 0xE0) == 0x80)
                            {
                                p1Value = "Reference data number: " + (p1 & 0x1F).ToString(CultureInfo.InvariantCulture);
                            }
                            else if (p1 != 0 && p1 != 1)
                            {
                                p1Value = StringConstants.Rfu;
                            }

                            noInfo = false;
                            break;
                        case 0x2C:
                        case 0x2D:
                            // RESET RETRY COUNTER accepts P1 00 to 03.
                            if (p1 > 3)
                            {
                                p1Value = StringConstants.Rfu;
                            }

                            noInfo = false;
                            break;
                        case 0x84:
                            // GET CHALLENGE requires P2 00 and does not use the reference data
                            // rendering.
                            if (p2 != 0)
                            {
                                p2Value = StringConstants.Rfu;
                            }

                            globalSpecReferenceData = false;
                            break;
                        case 0x22:
                            // MANAGE SECURITY ENVIRONMENT: bits 5 to 8 of P1 each add a usage,
                            // joined with commas.
                            if ((p1 & 0x10) == 0x10)
                            {
                                p1Value = "Secure messaging in command data field";
                            }
                            if ((p1 & 0x20) == 0x20)
                            {
                                if (!string.IsNullOrEmpty(p1Value))
                                {
                                    p1Value = p1Value + StringConstants.CommaAndSpace;
                                }

                                p1Value = p1Value + "Secure messaging in response data field";
                            }
                            if ((p1 & 0x40) == 0x40)
                            {
                                if (!string.IsNullOrEmpty(p1Value))
                                {
                                    p1Value = p1Value + StringConstants.CommaAndSpace;
                                }

                                p1Value = p1Value + "Computation, decipherment, internal authentication and key agreement";
                            }
                            if ((p1 & 0x80) == 0x80)
                            {
                                if (!string.IsNullOrEmpty(p1Value))
                                {
                                    p1Value = p1Value + StringConstants.CommaAndSpace;
                                }

                                p1Value = p1Value + "Verification, encipherment, external authentication and key agreement";
                            }

                            // The function comes from the low nibble or an exact P1 value and
                            // fixes the meaning of P2.
                            functionValue = "Function: ";

                            // A low nibble of 1 (such as 41 or 81) is SET; F2, F3, F7 and F4 are
                            // STORE, RESTORE, RESET and ERASE, 08 is GET CRT and 00 is GET SE.
                            if ((p1 & 0x0F) == 1)
                            {
                                functionValue += "SET";
                                p2Value = "Tag of the control reference template present in the command data field";
                            } else if (p1 == 0xF2)
                            {
                                functionValue += "STORE";
                                p2Value = "SEID";
                            } else if (p1 == 0xF3)
                            {
                                functionValue += "RESTORE";
                                p2Value = "SEID";
                            } else if (p1 == 0xF7)
                            {
                                functionValue += "RESET";
                                if (p2 != 0)
                                {
                                    p2Value = StringConstants.Rfu;
                                }
                            } else if (p1 == 0xF4)
                            {
                                functionValue += "ERASE";
                                p2Value = "SEID";
                            } else if (p1 == 8)
                            {
                                functionValue += "GET CRT";
                                p2Value = "Tag of the control reference template present in the response data field";
                            } else if (p1 == 0)
                            {
                                functionValue += "GET SE";
                                if (p2 != 0)
                                {
                                    p2Value = StringConstants.Rfu;
                                }
                            } else
                            {
                                functionValue += StringConstants.Rfu;
                            }

                            // Known control reference template tags in P2 replace the
                            // function-based P2 text.
                            if (p2 == 0xA4)
                            {
                                p2Value = "Control reference template for authentication (AT)";
                            } else if (p2 == 0xA6)
                            {
                                p2Value = "Control reference template for key agreement (KAT)";
                            } else if (p2 == 0xAA)
                            {
                                p2Value = "Control reference template for hash-code (HT)";
                            } else if (p2 == 0xB4)
                            {
                                p2Value = "Control reference template for cryptographic checksum (CCT)";
                            } else if (p2 == 0xB6)
                            {
                                p2Value = "Control reference template for digital signature (DST)";
                            } else if (p2 == 0xB8)
                            {
                                p2Value = "Control reference template for confidentiality (CT)";
                            }

                            break;
                    }

                    // Shared P2 rendering: 00 gives no information; otherwise bit 8 chooses global
                    // or specific reference data, and bits 5-1 give the number unless bits 7-6 are
                    // set (RFU). P2 81 gives specific data number 1.
                    if (globalSpecReferenceData)
                    {
                        if (p2 == 0)
                        {
                            p2Value = StringConstants.NoInformationGiven;
                        }
                        else
                        {
                            // The second condition is the complement of the first, so exactly one
                            // prefix is chosen.
                            if ((p2 & 0x80) == 0)
                            {
                                p2Value = "Global reference data (e.g. MF specific password or key): ";
                            }
                            else if ((p2 & 0x80) == 0x80)
                            {
                                p2Value = "Specific reference data (e.g. DF specific password or key): ";
                            }

                            // The number is shown in decimal.
                            p2Value += (p2 & 0x60) != 0 ? StringConstants.Rfu : (p2 & 0x1F).ToString(CultureInfo.InvariantCulture);
                        }
                    }

                    // Shared P1 rendering: 00 gives no information, any other value says the
                    // algorithm reference is known or supplied in the data field.
                    if (noInfo)
                    {
                        if (p1 == 0)
                        {
                            p1Value = "Algorithm to use: " + StringConstants.NoInformationGiven;
                        }
                        else
                        {
                            p1Value = "Algorithm to use: " + "The reference is known before issuing the command, or the command data field provides it";
                        }
                    }

                    // P1 and P2 lines are always added here, even when their text is empty.
                    p1Node.AddChild(p1Value, 0);
                    if (functionValue != null)
                    {
                        p1Node.AddChild(functionValue, 0);
                    }
                    p2Node.AddChild(p2Value, 0);
                    break;
                case 0xC0:
                case 0xC2:
                // GET RESPONSE and ENVELOPE expect P1 and P2 to be 00.
                case 0xC3: //any other values fot P1 and P2 describe here than just below ("0")
                    // Only a non-zero P1 or P2 produces a line, labelled RFU.
                    if (p1 != 0 || p2 != 0)
                    {
                        p1Value = StringConstants.Rfu;
                        p1Node.AddChild(p1Value, 0);
                    }
                    break;
            }
        }

        /// <summary>
        /// Hook method allowing to decode Status Word and put its meaning up into the treelist
        /// </summary>
        /// <param name="sw1">The Sw1 byte to decode</param>
        /// <param name="sw2">The Sw2 byte to decode</param>
        /// <param name="apduNode">The apduNode to put the Sw Treelist node (with all its details)</param>
        public void DecodeStatusWord(byte sw1, byte sw2, CEventNode apduNode)
        {
            // The general meaning always gets a value; the two detail levels stay empty when no
            // specific meaning is known.
            string swGlobalIndic, swDetailsIndic = "", swDetailsIndic2 = "";

            // Assumes an error until the SW1 test below proves normal processing; FlushApdu reads
            // this flag.
            _currentSwError = true;

            //Normal Processing
            if (sw1 == 0x90 || sw1 == 0x61)
            {
                // Only 90xx and 61xx count as normal processing.
                _currentSwError = false;

                swGlobalIndic = StringConstants.NormalProcessing;

                // 90 with a non-zero SW2 is still normal but gets no detail line.
                if (sw1 == 0x90 && sw2 == 0)
                {
                    swDetailsIndic = StringConstants.NoFurtherQualification;
                }
                // 61xx reports SW2 in decimal as the bytes still available: 61 10 gives 16.
                if (sw1 == 0x61)
                {
                    swDetailsIndic = sw2 + @" data bytes are still available";
                }
            }//Warning Processing
            else if (sw1 == 0x62 || sw1 == 0x63)
            {
                swGlobalIndic = StringConstants.WarningProcessing;

                // Warnings: 62 means memory unchanged and 63 means memory changed; SW2 picks the
                // detail, and unknown SW2 values add no second-level line.
                if (sw1 == 0x62)
                {
                    swDetailsIndic = StringConstants.StateNonVolatileMemoryUnchanged;
                    if (sw2 == 0)
                    {
                        swDetailsIndic2 = StringConstants.NoInformationGiven;
                    }
                    // SW2 02 to 80 is a card-triggered query.
                    if (sw2 >= 0x02 && sw2 <= 0x80)
                    {
                        swDetailsIndic2 = StringConstants.StateNonVolatileMemoryUnchangedTrigCard;
                    }
                    if (sw2 == 0x81)
                    {
                        swDetailsIndic2 = StringConstants.StateNonVolatileMemoryUnchangedDataCorrupted;
                    }
                    if (sw2 == 0x82)
                    {
                        swDetailsIndic2 = StringConstants.StateNonVolatileMemoryUnchangedEof;
                    }
                    if (sw2 == 0x83)
                    {
                        swDetailsIndic2 = StringConstants.StateNonVolatileMemoryUnchangedFileDeactivated;
                    }
                    if (sw2 == 0x84)
                    {
                        swDetailsIndic2 = StringConstants.StateNonVolatileMemoryUnchangedNotFormatted;
                    }
                    if (sw2 == 0x85)
                    {
                        swDetailsIndic2 = StringConstants.StateNonVolatileMemoryUnchangedFileTerminated;
                    }
                    if (sw2 == 0x86)
                    {
                        swDetailsIndic2 = StringConstants.StateNonVolatileMemoryUnchangedNoDataAvailableSensor;
                    }
                    if (sw2 == 0x87)
                    {
                        swDetailsIndic2 = StringConstants.StateNonVolatileMemoryUnchangedRecordDeactivated;
                    }
                }
                else
                {
                    // 63 with SW2 Cx is a command-dependent value in the low nibble, shown in hex:
                    // 63 C2 gives "02".
                    swDetailsIndic = StringConstants.StateNonVolatileMemoryChanged;
                    if (sw2 == 0)
                    {
                        swDetailsIndic2 = StringConstants.NoInformationGiven;
                    }
                    if (sw2 == 0x81)
                    {
                        swDetailsIndic2 = StringConstants.StateNonVolatileMemoryChangedFileLastWrite;
                    }
                    // Only the high nibble is tested, so any of C0 to CF matches.
                    if ((sw2 & 0xF0) == 0xC0)
                    {
                        swDetailsIndic2 = "Depending on the command: " + string.Format("{0:X2}", sw2 & 0xF);
                    }
                }
            }//Execution Error
            else if (sw1 == 0x64 || sw1 == 0x65 || sw1 == 0x66)
            {
                swGlobalIndic = StringConstants.ExecutionError;
                // Execution errors: 64 memory unchanged, 65 memory changed, 66 security-related
                // with no SW2 detail.
                if (sw1 == 0x64)
                {
                    swDetailsIndic = StringConstants.StateNonVolatileMemoryUnchanged;
                    if (sw2 == 0)
                    {
                        swDetailsIndic2 = StringConstants.ExecutionError;
                    }
                    if (sw2 == 0x01)
                    {
                        swDetailsIndic2 = StringConstants.ExecutionErrorImmediateResponseRequired;
                    }
                    if (sw2 >= 0x002 && sw2 <= 0x80)
                    {
                        swDetailsIndic2 = StringConstants.StateNonVolatileMemoryUnchangedTrigCard;
                    }
                    if (sw2 == 0x81)
                    {
                        swDetailsIndic2 = StringConstants.ExecutionErrorSharedAccessDenied;
                    }
                    if (sw2 == 0x82)
                    {
                        swDetailsIndic2 = StringConstants.ExecutionErrorOpeningDenied;
                    }
                }
                else if (sw1 == 0x65)
                {
                    swDetailsIndic = StringConstants.StateNonVolatileMemoryChanged;
                    if (sw2 == 0)
                    {
                        swDetailsIndic2 = StringConstants.NoInformationGiven;
                    }
                    if (sw2 == 0x81)
                    {
                        swDetailsIndic2 = StringConstants.ExecutionErrorMemoryFailure;
                    }
                }
                else
                {
                    // 66 has only a first-level detail.
                    swDetailsIndic = StringConstants.ExecutionErrorSecurityIssues;
                }
            }//Checking error
            else if (sw1 >= 0x67 && sw1 <= 0x6F)
            {
                swGlobalIndic = StringConstants.CheckingError;
                // Checking errors cover 67 to 6F; 67, 68, 69 and 6A have SW2 details, the rest a
                // single detail line.
                if (sw1 == 0x67)
                {
                    swDetailsIndic = StringConstants.CheckingErrorWrongLength;
                    if (sw2 == 0)
                    {
                        swDetailsIndic2 = StringConstants.NoInformationGiven;
                    }
                    if (sw2 == 0x01)
                    {
                        swDetailsIndic2 = StringConstants.CheckingErrorApduFormatNotCompliant;
                    }
                    if (sw2 == 0x02)
                    {
                        swDetailsIndic2 = StringConstants.CheckingErrorWrongLc;
                    }
                }
                else if (sw1 == 0x68)
                {
                    swDetailsIndic = StringConstants.CheckingErrorFunctionsInClaNotSupported;
                    if (sw2 == 0)
                    {
                        swDetailsIndic2 = StringConstants.NoInformationGiven;
                    }
                    if (sw2 == 0x81)
                    {
                        swDetailsIndic2 = StringConstants.CheckingErrorChannelNotSupported;
                    }
                    if (sw2 == 0x82)
                    {
                        swDetailsIndic2 = StringConstants.CheckingErrorSecureMessagingNotSupported;
                    }
                    if (sw2 == 0x83)
                    {
                        swDetailsIndic2 = StringConstants.CheckingErrorLastCommandChainExpected;
                    }
                    if (sw2 == 0x84)
                    {
                        swDetailsIndic2 = StringConstants.CheckingErrorCommandChainingNotSupported;
                    }
                }
                else if (sw1 == 0x69)
                {
                    swDetailsIndic = StringConstants.CheckingErrorCommandNotAllowed;
                    if (sw2 == 0)
                    {
                        swDetailsIndic2 = StringConstants.NoInformationGiven;
                    }
                    if (sw2 == 0x81)
                    {
                        swDetailsIndic2 = StringConstants.CheckingErrorCommandIncompatibleFileStructure;
                    }
                    if (sw2 == 0x82)
                    {
                        swDetailsIndic2 = StringConstants.CheckingErrorSecurityStatusNotSatisfied;
                    }
                    if (sw2 == 0x83)
                    {
                        swDetailsIndic2 = StringConstants.CheckingErrorAuthenticationMethodBlocked;
                    }
                    if (sw2 == 0x84)
                    {
                        swDetailsIndic2 = StringConstants.CheckingErrorReferenceDataNotUsable;
                    }
                    if (sw2 == 0x85)
                    {
                        swDetailsIndic2 = StringConstants.CheckingErrorConditionsUseNotSatisfied;
                    }
                    if (sw2 == 0x86)
                    {
                        swDetailsIndic2 = StringConstants.CheckingErrorCommandNotAllowedNoCurrentEf;
                    }
                    if (sw2 == 0x87)
                    {
                        swDetailsIndic2 = StringConstants.CheckingErrorSecureMessagingDosMissing;
                    }
                    if (sw2 == 0x88)
                    {
                        swDetailsIndic2 = StringConstants.CheckingErrorSecureMessagingDosIncorrect;
                    }
                }
                else if (sw1 == 0x6A)
                {
                    // 6A uses SW2 80 to 8A; 85 and 87 share one label.
                    swDetailsIndic = StringConstants.CheckingErrorWrongP1P2;
                    if (sw2 == 0)
                    {
                        swDetailsIndic2 = StringConstants.NoInformationGiven;
                    }
                    if (sw2 == 0x80)
                    {
                        swDetailsIndic2 = StringConstants.CheckingErrorIncorrectParameterInData;
                    }
                    if (sw2 == 0x81)
                    {
                        swDetailsIndic2 = StringConstants.CheckingErrorFunctionNotSupported;
                    }
                    if (sw2 == 0x82)
                    {
                        swDetailsIndic2 = StringConstants.CheckingErrorFileNotFound;
                    }
                    if (sw2 == 0x83)
                    {
                        swDetailsIndic2 = StringConstants.CheckingErrorRecordNotFound;
                    }
                    if (sw2 == 0x84)
                    {
                        swDetailsIndic2 = StringConstants.CheckingErrorNotEnoughMemory;
                    }
                    if (sw2 == 0x85)
                    {
                        swDetailsIndic2 = StringConstants.CheckingErrorNcInconsistentWithP1P2;
                    }
                    if (sw2 == 0x86)
                    {
                        swDetailsIndic2 = StringConstants.CheckingErrorIncorrectP1P2;
                    }
                    if (sw2 == 0x87)
                    {
                        swDetailsIndic2 = StringConstants.CheckingErrorNcInconsistentWithP1P2;
                    }
                    if (sw2 == 0x88)
                    {
                        swDetailsIndic2 = StringConstants.CheckingErrorDataNotFound;
                    }
                    if (sw2 == 0x89)
                    {
                        swDetailsIndic2 = StringConstants.CheckingErrorFileExists;
                    }
                    if (sw2 == 0x8A)
                    {
                        swDetailsIndic2 = StringConstants.CheckingErrorDfNameExists;
                    }
                }
                else if (sw1 == 0x6B)
                {
                    // 6B shares the wrong-P1P2 label with 6A.
                    swDetailsIndic = StringConstants.CheckingErrorWrongP1P2;
                }
                else if (sw1 == 0x6C)
                {
                    swDetailsIndic = StringConstants.CheckingErrorWrongLe;
                }
                else if (sw1 == 0x6D)
                {
                    swDetailsIndic = StringConstants.CheckingErrorInsNotSupported;
                }
                else if (sw1 == 0x6E)
                {
                    swDetailsIndic = StringConstants.CheckingErrorClaNotSupported;
                }
                else if (sw1 == 0x6F)
                {
                    swDetailsIndic = StringConstants.CheckingErrorNoPreciseDiagnostic;
                }
            }
            else
            {
                //Unknown SW1 and SW2 codes
                swGlobalIndic = StringConstants.CheckingErrorUnknown;
            }

            // The status node shows SW1, SW2 and the general meaning, with weight 2 for the two
            // status bytes.
            var statusNode =
                    apduNode.AddChild(
                        string.Format(StringConstants.StatusWordDetailFormat,
                        sw1,
                        sw2,
                        swGlobalIndic),
                        new CNode7816Type(CNode7816Type.EEventNodeType7816.STATUS_WORD_VALUE), 2);

            //Appends SW to the apdu value
            if (_currentApduEvent != null)
            {
                // The status word is appended to the open APDU's root value. In the power-event
                // path FlushApdu has already cleared _currentApduEvent, so only the status node is
                // added there.
                _currentApduEvent.ValueNode.Value = _currentApduEvent.ValueNode.Value + @" (SW = " + string.Format
                       (
                                "{0:X2} {1:X2})",
                                sw1, sw2
                        );
            }

            // The second-level detail is added only under a first-level one.
            if (!string.IsNullOrEmpty(swDetailsIndic))
            {
                //If the the Status Word could be entirely decoded
                var detailStatusWordNode = statusNode.AddChild(swDetailsIndic, new CNode7816Type(CNode7816Type.EEventNodeType7816.STATUS_WORD_VALUE), 0);
                if (!string.IsNullOrEmpty(swDetailsIndic2))
                {
                    detailStatusWordNode.AddChild(swDetailsIndic2, new CNode7816Type(CNode7816Type.EEventNodeType7816.STATUS_WORD_VALUE), 0);
                }
            }
        }

        /// <summary>
        /// Creates a new apdu event and initializes its instruction string and common variables
        /// </summary>
        /// <param name="eventInList">The event triggering the apdu creation (will be the first in the apdu list)</param>
        private void CreateApdu(CEvent eventInList)
        {
            //Create apdu
            _currentApduEvent = new CEvent
            {
                DateUnit = eventInList.DateUnit,
                Direction = eventInList.Direction
            };
            // IsCard is evaluated after Direction is copied from the triggering event; a true
            // result makes a RESPONSE_APDU, otherwise a COMMAND_APDU.
            _currentApduEvent.EventType = _currentApduEvent.IsCard()
                ? new C7816_4Type(C7816_4Type.E7816_4Type.RESPONSE_APDU)
                : new C7816_4Type(C7816_4Type.E7816_4Type.COMMAND_APDU);
            // The root node is labelled with the APDU type; DecodeAPDUHeader later appends the
            // instruction and DecodeStatusWord the status word.
            _currentApduEvent.ValueNode = new CEventNode(_currentApduEvent.EventType.EventType);
            _currentApduEvent.EventDate = eventInList.EventDate;
            _currentApduEvent.EventDateEnd = eventInList.EventDateEnd;
            // Only an error status is copied, so the APDU keeps its default status otherwise.
            if (eventInList.Status != EErrorCode.NO_ERROR)
            {
                _currentApduEvent.Status = eventInList.Status;
            }

            // The APDU's timing starts from the triggering event until later fragments extend it.
            _previousEventDateEnd = eventInList.EventDateEnd;
        }

        /// <summary>
        /// Closes the current apdu event if exists and add it to the decoded event list
        /// </summary>
        /// <param name="eventsDecodedLst">The decoded event list</param>
        private void FlushApdu(List<CEventBase> eventsDecodedLst)
        {
            // Nothing is open, nothing to emit.
            if (_currentApduEvent == null)
            {
                return;
            }

            //Error in APDU decoding because Lc != Lcvalue
            var apduLengthError = false;

            // Command rule: when no Le is expected (0), the data byte count must equal Lc. With Lc
            // 4 and 3 data bytes this flags an error; a header that set Le to -1 is not checked.
            if (!_currentApduEvent.IsCard())
            {
                //OR Lc different from number of Data 

                if (_currentCommandDataBytes != _currentLcValue && _currentLeValue == 0)
                {
                    apduLengthError = true;
                }
            }
            else
            {
                //CMD with response
                if (_currentLeValue != -1 && _currentLeValue != 0 && _currentLeValue != 0x100 && _currentLeValue != 0x10000 && _currentResponseDataBytes != _currentLeValue)
                {
                    // Response rule: a specific Le (not -1, 0, 256 or 65536) must match the data
                    // bytes received, so Le 16 with 16 bytes passes and with 10 bytes fails.
                    apduLengthError = true;
                }
            }

            // && binds tighter than ||: commands are always flagged, responses only when the
            // status word did not already report an error.
            if (apduLengthError && (_currentApduEvent.IsCard() && !_currentSwError || !_currentApduEvent.IsCard()))
            {
                _currentApduEvent.Status = EErrorCode.IN_7816_4_APDU_DATA_LENGTH_ERROR;
                _currentApduEvent.ValueNode.Value = _currentApduEvent.ValueNode.Value + StringConstants.DataError + CErrorLabel.GetErrorName(_currentApduEvent.Status);
            }

            // The data node label is completed with its byte count.
            if (_dataNode != null)
            {
                _dataNode.Value = _dataNode.Value + @"(" + _dataNode.NBBytes + @" bytes)";
            }

            //Set event properties
            _currentApduEvent.EventProtocol = EProtocol.ISO_IEC_7816;
            // The end is the last byte consumed, which can be later than the APDU's own last write
            // when an acknowledgement closed it.
            _currentApduEvent.EventDateEnd = _previousEventDateEnd;

            //Calculate Event duration
            _currentApduEvent.Duration = _currentApduEvent.EventDateEnd - _currentApduEvent.EventDate;

            // Called once all bytes of the APDU have been written.
            CFrameTools.DisplayBytes(_currentApduEvent);

            // The ASCII line is only considered for commands that carried data.
            if (_dataNode != null && !_currentApduEvent.IsCard())
            {
                TranslateData(_dataNode.FirstByteIndex, _dataNode.NBBytes);
            }

            // The completed APDU goes through the same filter and trigger logic as every other
            // event.
            FilterAndTriggerEvent(_currentApduEvent);

            // Only the APDU and its data node are cleared; the Lc/Le values and byte counters are
            // kept, which lets the response use the command's P3 in DecodeDataCard and in its own
            // flush.
            _currentApduEvent = null;
            _dataNode = null;
        }

        #region check methods

        /// <summary>
        /// Indicates if the given event type equals the base type
        /// </summary>
        /// <param name="cEventType">The event type to examine</param>
        /// <param name="eEventType">The base type to compare the given event type with </param>
        /// <returns>True if they are the same type, else false</returns>
        public static bool CheckTypeBase(CEventType cEventType, CEventType.EEventTypeBase eEventType)
        {
            // Event types are compared by their label strings, not by object identity.
            return cEventType.EventType == CEventType.GetTypeBaseLabel(eEventType);
        }

        /// <summary>
        /// Indicates if the given event type equals the MPLog type
        /// </summary>
        /// <param name="cEventType">The event type to examine</param>
        /// <param name="eMpLogEventType">The MPLog type to compare the given event type with </param>
        /// <returns>True if they are the same type, else false</returns>
        public static bool CheckType(CEventType cEventType, CMPLogType.EMPLogEventType eMpLogEventType)
        {
            // Matches an event type against an MP-Log label.
            return cEventType.EventType == CMPLogType.GetEventTypeLabel(eMpLogEventType);
        }

        /// <summary>
        /// Indicates if the given event type equals the 7816_3 type
        /// </summary>
        /// <param name="cEventType">The event type to examine</param>
        /// <param name="e78163EventType">The 7816_3 type to compare the given event type with </param>
        /// <returns>True if they are the same type, else false</returns>
        public static bool CheckType7816_3(CEventType cEventType, C7816_3Type.E7816_3Type e78163EventType)
        {
            // Matches against a 7816-3 label; used to route send, receive and acknowledgement
            // events.
            return cEventType.EventType == C7816_3Type.Get7816_3TypeLabel(e78163EventType);
        }

        /// <summary>
        /// Indicates if the given event type equals the 14443 type
        /// </summary>
        /// <param name="cEventType">The event type to examine</param>
        /// <param name="e14443EventType">The 14443 type to compare the given event type with </param>
        /// <returns>True if they are the same type, else false</returns>
        public static bool CheckType14443(CEventType cEventType, C14443Type.E14443Type e14443EventType)
        {
            // Matches against a 14443 label; only the RF-on type is tested in Decode.
            return cEventType.EventType == C14443Type.Get14443TypeLabel(e14443EventType);
        }

        /// <summary>
        /// Indicates if the given event type equals the 7816_4 type
        /// </summary>
        /// <param name="cEventType">The event type to examine</param>
        /// <param name="e78164EventType">The 7816_4 type to compare the given event type with </param>
        /// <returns>True if they are the same type, else false</returns>
        public static bool CheckType7816_4(CEventType cEventType, C7816_4Type.E7816_4Type e78164EventType)
        {
            // Matches against a 7816-4 label.
            return cEventType.EventType == C7816_4Type.Get7816_4TypeLabel(e78164EventType);
        }

        /// <summary>
        /// Labels of the reader-side 7816-4 frame types.
        /// </summary>
        public override List<string> GetReaderFrames()
        {
            return C7816_4Type.GetReader7816_4TypeLabel();
        }

        /// <summary>
        /// Card-side frame labels, extended with one extra type chosen by the decoder's name.
        /// </summary>
        public override List<string> GetCardFrames()
        {
            var result = C7816_4Type.GetCard7816_4TypeLabel();
            // "CL" is tested before "C" because any name containing "CL" also contains "C"; the
            // contactless variant adds the ATS type, the other adds the cold ATR type.
            if (DecoderName.Contains("CL"))
            {
                result.Add(DecoderISO14443_3.CSettingsWrapper.EventType_ATS);
            }
            else if (DecoderName.Contains("C"))
            {
                // The settings are loaded once, on first use, before the cold ATR label is read.
                if (!DecoderMPLogC.CSettingsWrapper.IsLoadedFromSettings)
                {
                    DecoderMPLogC.CSettingsWrapper.LoadPropertiesFromSettings();
                }
                result.Add(DecoderMPLogC.CSettingsWrapper.EventType_COLD_ATR);
            }
            return result;
        }
        #endregion
    }
}
