/*
 * Builds a tree of decoded elements from one input. Each node decodes its own part and exposes a
 * child token. It then repeatedly offers that token to a freshly fetched list of candidate nodes;
 * the first match decodes and hands back its leftover as the next token. Candidates are reused
 * prototypes, so a clone of each match is stored as the child. Tracing walks the same tree into
 * event nodes and ends each level with any bytes that no candidate consumed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DecodeUtils;
using DecodeUtils.Events;
using MPModel.Tools.ExtensionMethods;

namespace DecoderISO7816_4.HighLevel
{
	public abstract class CDecodableObject
	{
		#region Abstract methods
		protected abstract List<CDecodableObject> GetPossibleDecodableObjects();

		protected abstract CDecodableObject GetConcreteInstance();

		protected abstract object GetChildToken();

		protected abstract void Decode(object o);

		public abstract bool IsMatching(object data);

		protected abstract void Trace(CEventNode evtNode);

		#endregion

		#region Properties

		public List<CDecodableObject> DecodedObjects
		{ get; set; }

		/// <summary>
		/// Leftover of this node's own input after decoding; the parent reads it as the next token
		/// and then resets it to null.
		/// </summary>
		protected object UndecodedObject
		{ get; set; }

		protected object UndecodableObject
		{ get; set; }

		protected CHLDecoder Context
		{ get; set; }

		#endregion

		#region Constructor

		protected CDecodableObject(CHLDecoder pcontext)
		{
			Context = pcontext;
			DecodedObjects = new List<CDecodableObject>();
		}

		#endregion 

		public virtual CDecodableObject Clone()
		{
			// Deep copy: the byte remainder and every child are copied, so a stored clone does not
			// share them with the prototype when it decodes again.
			var obj = GetConcreteInstance();
			obj.Context = Context;

			var lst = UndecodableObject as List<byte>;
			if (lst == null)
				obj.UndecodableObject = UndecodableObject;
			else
				obj.UndecodableObject = new List<byte>(lst);

			if (DecodedObjects != null && DecodedObjects.Count > 0)
			{
				obj.DecodedObjects = new List<CDecodableObject>();
				foreach (var decodedObject in DecodedObjects)
				{
					obj.DecodedObjects.Add(decodedObject.Clone());
				}
			}

			return obj;
		}

		public CDecodableObject FindFirstChild(Type decodableObjectType)
		{
			if (DecodedObjects == null || DecodedObjects.Count == 0)
				return null;

			// Depth-first search by exact runtime type, so subclasses do not match. A direct child
			// is tested before its descendants, and the first hit in list order wins.
			foreach (var decodedObject in DecodedObjects)
			{
				if (decodedObject.GetType() == decodableObjectType)
					return decodedObject;

				foreach (var child in decodedObject.DecodedObjects)
				{
					if (child.GetType() == decodableObjectType)
						return child;

					var childFound = child.FindFirstChild(decodableObjectType);
					if (childFound != null)
						return childFound;
				}
			}

			return null;
		}

		public void DecodeAll(object significativeData)
		{
			Decode(significativeData);

			significativeData = GetChildToken();

			// Cleared so a reused prototype does not keep children from an earlier decode.
			DecodedObjects.Clear();

			var possibleDecodableObjects = GetPossibleDecodableObjects();
			object lastUndecodedObject = null;

			while (possibleDecodableObjects != null && possibleDecodableObjects.Count > 0 && significativeData != null)
			{
				var isMatched = false;
				foreach (var possibleDecodableObject in possibleDecodableObjects)
				{
					if (possibleDecodableObject.IsMatching(significativeData))
					{
						possibleDecodableObject.DecodeAll(significativeData);
						DecodedObjects.Add(possibleDecodableObject.Clone());
						// The matched node's leftover becomes the next token, and null ends the
						// loop. Resetting it on the prototype keeps stale bytes out of its next
						// use.
						significativeData = possibleDecodableObject.UndecodedObject;
						lastUndecodedObject = significativeData;
						possibleDecodableObject.UndecodedObject = null;
						isMatched = true;
						break;
					}
				}
				if (isMatched == false)
					break;

				// Fetched again each round, so the candidates can depend on state set by children
				// decoded so far, such as the context's current command.
				possibleDecodableObjects = GetPossibleDecodableObjects();
			}

			// Only leftover produced by a match is recorded; if the first token matches nothing,
			// UndecodableObject is not set here.
			if (lastUndecodedObject != null)
				UndecodableObject = lastUndecodedObject;

			PostDecode();
		}

		protected virtual void PostDecode() { }
        
		public void TraceAll(CEventNode evtNode)
		{
			Trace(evtNode);
			TraceChilds(evtNode);
			TraceUndecodableObject(evtNode);
		}

		private void TraceUndecodableObject(CEventNode evtNode)
		{
			var lst = UndecodableObject as List<byte>;

			if (lst == null || evtNode == null)
				return;

			var subNode = evtNode.AddChild(string.Format("Remaining bytes ({0} byte{1})", lst.Count, lst.Count > 1 ? "s" : ""));
			foreach (var b in lst)
			{
				subNode.AddChild(b.ToString("X2"), new CEventNodeType(CEventNodeType.EEventNodeTypeBase.DATA));
			}
		}

		protected virtual void TraceChilds(CEventNode evtNode)
		{
			foreach (var decodedObject in DecodedObjects)
			{
				decodedObject.TraceAll(evtNode.AddChild("",0));
			}
		}
	}
}
