// Stand-in for the analyzer's DecoderISO7816_3 library: the ISO 7816-3 event types and the node types of the APDU fields.
using DecodeUtils;
using DecodeUtils.Events;

namespace DecoderISO7816_3
{
	public class C7816_3Type : CEventType
	{
		public enum E7816_3Type
		{
			SEND_BYTE,
			RECEIVE_BYTE,
			ACK_FRAME,
		}

		public static string Get7816_3TypeLabel(E7816_3Type type)
		{
			switch (type)
			{
				case E7816_3Type.SEND_BYTE:
					return "Send Bytes";
				case E7816_3Type.RECEIVE_BYTE:
					return "Receive Bytes";
				default:
					return "ACK Frame";
			}
		}
	}

	public class CNode7816Type : CEventNodeType
	{
		public const string CLA_STRING = "CLA";
		public const string INS_STRING = "INS";
		public const string P1_STRING = "P1";
		public const string P2_STRING = "P2";
		public const string DATA_STRING = "Data";
		public const string SW_STRING = "SW";

		public enum EEventNodeType7816
		{
			CLA_FIELD,
			INS_FIELD,
			P1_TYPEFIELD,
			P2_TYPEFIELD,
			P3_FIELD,
			LC_FIELD,
			LC_FIELD_2,
			DATA,
			STATUS_WORD_VALUE,
		}

		public CNode7816Type(EEventNodeType7816 type)
		{
			EventNodeType = GetNodeTypeLabel(type);
		}

		public static string GetNodeTypeLabel(EEventNodeType7816 type)
		{
			switch (type)
			{
				case EEventNodeType7816.CLA_FIELD:
					return CLA_STRING;
				case EEventNodeType7816.INS_FIELD:
					return INS_STRING;
				case EEventNodeType7816.P1_TYPEFIELD:
					return P1_STRING;
				case EEventNodeType7816.P2_TYPEFIELD:
					return P2_STRING;
				case EEventNodeType7816.P3_FIELD:
					return "P3";
				case EEventNodeType7816.LC_FIELD:
					return "Lc";
				case EEventNodeType7816.LC_FIELD_2:
					return "Le";
				case EEventNodeType7816.DATA:
					return DATA_STRING;
				default:
					return SW_STRING;
			}
		}
	}
}
