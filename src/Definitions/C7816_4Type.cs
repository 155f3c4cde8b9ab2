using System;
using System.Collections.Generic;
using DecoderISO7816_3;
using DecodeUtils;

namespace DecoderISO7816_4
{
[global::System.Serializable]
public class C7816_4Type : CEventType
	{
	public enum E7816_4Type
		{
		COMMAND_APDU,
		RESPONSE_APDU,
		}

	public C7816_4Type()
		{
		// Starts with the base NULL label, so IsType is false for both APDU types until ChangeType
		// is called.
		EventType = GetTypeBaseLabel(EEventTypeBase.NULL);
		}

	public C7816_4Type(E7816_4Type type)
		{
		EventType = Get7816_4TypeLabel(type);
		}

	public C7816_4Type(EEventTypeBase type)
		{
		EventType = GetTypeBaseLabel(type);
		}

	public void ChangeType(E7816_4Type eventType)
		{
		EventType = Get7816_4TypeLabel(eventType);
		}

	public Boolean IsType(E7816_4Type type)
		{
		// Matching is by label string, so an instance built from a base type label never equals an
		// APDU type.
		return (EventType == Get7816_4TypeLabel(type));
		}
	
	public static String Get7816_4TypeLabel(E7816_4Type eventType)
		{
		switch (eventType)
			{
				
			case E7816_4Type.COMMAND_APDU:
				return (C7816_4EventTypeConstants.EventType_COMMAND_APDU);
			case E7816_4Type.RESPONSE_APDU:
				return (C7816_4EventTypeConstants.EventType_RESPONSE_APDU);
			default:
				// Values outside the enum map to an empty label.
				return (String.Empty);
			}
		}
	
	
	

	/// <summary>
	/// Get list of event types of "reader to card" or command events
	/// </summary>
	/// <returns>List of event types of "reader to card" events</returns>
	public static List<String> GetReader7816_4TypeLabel()
		{
		// A new list on every call, so callers may change it without affecting others.
		return (new List<String> { 
			C7816_4EventTypeConstants.EventType_COMMAND_APDU});
		}

	/// <summary>
	/// Get list of event types of "card to reader" or response events
	/// </summary>
	/// <returns>List of event types of "card to reader" events</returns>
	public static List<String> GetCard7816_4TypeLabel()
		{
		return (new List<String> {
				C7816_4EventTypeConstants.EventType_RESPONSE_APDU});
		}
	}
}
