// Stand-in for the analyzer's DecodeUtils library: the decoder base class and its options, the filter and trigger,
// the events with their nodes and types, as far as the ISO 7816-4 decoder uses them.
using System;
using System.Collections.Generic;
using System.Linq;
using DecodeUtils.Enums;
using DecodeUtils.Events;

namespace DecodeUtils.Enums
{
	public enum EProtocol
	{
		ISO_IEC_7816,
		SM,
	}

	public enum EDirection
	{
		READER_TO_CARD,
		CARD_TO_READER,
	}

	public enum EErrorCode
	{
		NO_ERROR,
		IN_7816_4_HEADER_APDU_ERROR,
		IN_7816_4_APDU_DATA_LENGTH_ERROR,
	}
}

namespace DecodeUtils.Events
{
	[Serializable]
	public class CEventNodeType
	{
		public enum EEventNodeTypeBase
		{
			VALUE,
			COMMENT,
			DATA,
		}

		public string EventNodeType
		{ get; protected set; }

		public CEventNodeType()
		{
			EventNodeType = string.Empty;
		}

		public CEventNodeType(EEventNodeTypeBase type)
		{
			EventNodeType = GetTypeBaseLabel(type);
		}

		public static string GetTypeBaseLabel(EEventNodeTypeBase type)
		{
			switch (type)
			{
				case EEventNodeTypeBase.VALUE:
					return "Value";
				case EEventNodeTypeBase.COMMENT:
					return "Comment";
				default:
					return "Raw Data";
			}
		}
	}

	/// <summary>
	/// A node of an event's tree: its own byte count, plus those of its children, gives NBBytes
	/// </summary>
	[Serializable]
	public class CEventNode
	{
		private readonly int _ownBytes;

		public string Value
		{ get; set; }

		public string ShortValue
		{ get; set; }

		public List<CEventNode> Nodes
		{ get; private set; }

		public CEventNodeType EventNodeType
		{ get; private set; }

		public int FirstByteIndex
		{ get; set; }

		public int NBBytes
		{
			get { return _ownBytes + Nodes.Sum(node => node.NBBytes); }
		}

		public CEventNode(string value) : this(value, null, 0)
		{}

		public CEventNode(string value, CEventNodeType nodeType, int nbBytes)
		{
			Value = value;
			EventNodeType = nodeType ?? new CEventNodeType();
			_ownBytes = nbBytes;
			Nodes = new List<CEventNode>();
		}

		public CEventNode AddChild(CEventNode child)
		{
			Nodes.Add(child);
			return child;
		}

		public CEventNode AddChild(string value)
		{
			return AddChild(new CEventNode(value));
		}

		public CEventNode AddChild(string value, int nbBytes)
		{
			return AddChild(new CEventNode(value, null, nbBytes));
		}

		public CEventNode AddChild(string value, CEventNodeType nodeType)
		{
			return AddChild(new CEventNode(value, nodeType, 0));
		}

		public CEventNode AddChild(string value, CEventNodeType nodeType, int nbBytes)
		{
			return AddChild(new CEventNode(value, nodeType, nbBytes));
		}
	}

	[Serializable]
	public class CEventBase
	{
		public CEventType EventType
		{ get; set; }

		public EProtocol EventProtocol
		{ get; set; }
	}

	[Serializable]
	public class CEvent : CEventBase
	{
		private byte[] _valueBytes;

		public byte[] ValueBytes
		{
			get { return _valueBytes; }
		}

		public int NBBytes
		{
			get { return _valueBytes.Length; }
		}

		public CEventNode ValueNode
		{ get; set; }

		public EDirection Direction
		{ get; set; }

		public EErrorCode Status
		{ get; set; }

		public double EventDate
		{ get; set; }

		public double EventDateEnd
		{ get; set; }

		public double Duration
		{ get; set; }

		public string DateUnit
		{ get; set; }

		public string EventTiming
		{ get; set; }

		public bool IsTrigger
		{ get; set; }

		public CEvent()
		{
			_valueBytes = new byte[0];
		}

		public CEvent(CEvent source)
		{
			EventType = source.EventType;
			EventProtocol = source.EventProtocol;
			_valueBytes = (byte[])source._valueBytes.Clone();
			ValueNode = source.ValueNode;
			Direction = source.Direction;
			Status = source.Status;
			EventDate = source.EventDate;
			EventDateEnd = source.EventDateEnd;
			Duration = source.Duration;
			DateUnit = source.DateUnit;
			EventTiming = source.EventTiming;
			IsTrigger = source.IsTrigger;
		}

		public bool IsCard()
		{
			return Direction == EDirection.CARD_TO_READER;
		}

		public byte ReadByte(int index)
		{
			return _valueBytes[index];
		}

		/// <summary>
		/// Writes count bytes at index, growing the event when they go past its end
		/// </summary>
		public void WriteData(int index, byte[] bytes, int count)
		{
			if (index + count > _valueBytes.Length)
				Array.Resize(ref _valueBytes, index + count);
			Array.Copy(bytes, 0, _valueBytes, index, count);
		}
	}

	public class CEventBlock
	{
		public List<CEventBase> EventList
		{ get; set; }

		/// <summary>
		/// -1 marks the last block of a trace
		/// </summary>
		public int NumberOfBlock
		{ get; set; }

		public int BlockType
		{ get; set; }

		public string MachineIdentifier
		{ get; set; }

		public string ModuleIdentifier
		{ get; set; }

		public CEventBlock()
		{
			EventList = new List<CEventBase>();
		}
	}
}

namespace DecodeUtils
{
	[Serializable]
	public class CEventType
	{
		public enum EEventTypeBase
		{
			NULL,
			ERROR,
			HF,
		}

		public string EventType
		{ get; set; }

		public static string GetTypeBaseLabel(EEventTypeBase type)
		{
			switch (type)
			{
				case EEventTypeBase.ERROR:
					return "Error";
				case EEventTypeBase.HF:
					return "HF";
				default:
					return string.Empty;
			}
		}
	}

	public class CDecoderOptions
	{
		/// <summary>
		/// Event type label to shown (true) or hidden (false)
		/// </summary>
		public Dictionary<string, bool> FrameFilter
		{ get; private set; }

		public bool ActivateTrigger
		{ get; set; }

		/// <summary>
		/// Label of the event type that triggers
		/// </summary>
		public string FrameTrigger
		{ get; set; }

		public int BeforeFrameTrigger
		{ get; set; }

		public int AfterFrameTrigger
		{ get; set; }

		public bool ActivateAfterFrame
		{ get; set; }

		public CDecoderOptions()
		{
			FrameFilter = new Dictionary<string, bool>();
		}
	}

	public abstract class FilterAndTrigger
	{
		public static bool FirstEventFound;
		public static double DateFirstEvent;
		public static double CurrentDateEvent;

		protected CDecoderOptions Options
		{ get; private set; }

		protected FilterAndTrigger(CDecoderOptions options)
		{
			Options = options;
		}

		/// <summary>
		/// False when the event is filtered out
		/// </summary>
		protected abstract bool CompareEvenType(CEvent eventBase);

		/// <summary>
		/// Returns null when the event is filtered out, else the event, marked when it is the trigger
		/// </summary>
		public CEvent FilterTriggerEvent(CEvent evt, bool ignoreFilter)
		{
			if (!ignoreFilter && !CompareEvenType(evt))
				return null;

			evt.IsTrigger = Options.ActivateTrigger && evt.EventType.EventType == Options.FrameTrigger;
			return evt;
		}
	}

	public abstract class CDecoder
	{
		public EProtocol DecoderProtocol
		{ get; set; }

		public string DecoderName
		{ get; set; }

		public CDecoderOptions DecoderOptions
		{ get; set; }

		public abstract void Init();

		public abstract CEventBlock Decode(CEventBlock eventBlock);

		/// <summary>
		/// Resets the trigger state kept by FilterAndTrigger
		/// </summary>
		protected void InitBase()
		{
			FilterAndTrigger.FirstEventFound = false;
			FilterAndTrigger.DateFirstEvent = 0;
			FilterAndTrigger.CurrentDateEvent = 0;
		}

		public virtual List<string> GetReaderFrames()
		{
			return new List<string>();
		}

		public virtual List<string> GetCardFrames()
		{
			return new List<string>();
		}
	}

	public static class CFrameTools
	{
		/// <summary>
		/// Adds to the event's tree a "Bytes" node holding its bytes, one a child
		/// </summary>
		public static void DisplayBytes(CEvent evt)
		{
			var bytesNode = evt.ValueNode.AddChild("Bytes", 0);
			for (var i = 0; i < evt.NBBytes; i++)
			{
				bytesNode.AddChild(evt.ValueBytes[i].ToString("X2"), new CEventNodeType(CEventNodeType.EEventNodeTypeBase.VALUE), 0);
			}
		}
	}

	public static class CErrorLabel
	{
		public static string GetErrorName(EErrorCode errorCode)
		{
			switch (errorCode)
			{
				case EErrorCode.IN_7816_4_HEADER_APDU_ERROR:
					return "APDU header error";
				case EErrorCode.IN_7816_4_APDU_DATA_LENGTH_ERROR:
					return "APDU data length error";
				default:
					return "No error";
			}
		}
	}
}
