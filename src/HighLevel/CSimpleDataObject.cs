/*
 * Catch-all data element. It accepts any byte list, takes all of it as Value with no leftover and
 * no children, and traces each byte as a hex data node under its description line.
 */
using System.Collections.Generic;
using DecodeUtils;
using DecodeUtils.Events;

namespace DecoderISO7816_4.HighLevel
{
	public class CSimpleDataObject : CDecodableDataObject
	{
		#region Constructors

		public CSimpleDataObject() : this(null)
		{}
		public CSimpleDataObject(CHLDecoder context) : base(context, "Data", null)
		{}
		public CSimpleDataObject(CHLDecoder context, string dataDescription) : base(context, dataDescription, null)
		{}
		public CSimpleDataObject(CHLDecoder context, string dataDescription, string contentType) : base(context, dataDescription, contentType)
		{}

		#endregion

		#region CDecodableObject methods


		protected override CDecodableObject GetConcreteInstance()
		{
			return new CSimpleDataObject();
		}

		protected override void DecodeData()
		{
			// The input list itself becomes Value. Clearing the leftover ends the parent's loop
			// after this element.
			Value = DataToDecode;

			UndecodedObject = null;
		}

		protected override object GetChildToken()
		{
			return null;
		}

		protected override bool IsMatchingData(List<byte> data)
		{
			return true;
		}

		protected override List<CDecodableObject> GetPossibleDecodableObjects()
		{
			return new List<CDecodableObject>();
		}

		protected override void Trace(CEventNode evtNode)
		{
			base.Trace(evtNode);

			if (Value == null || Value.Count == 0)
				return;

			foreach (var data in Value)
			{
				evtNode.AddChild(data.ToString("X2"), new CEventNodeType(CEventNodeType.EEventNodeTypeBase.DATA), 1);
			}
		}
		#endregion

		/// <summary>
		/// Left empty so that no "No data" node is added for an empty value.
		/// </summary>
		protected override void TraceChilds(CEventNode evtNode) { }
	}
}
