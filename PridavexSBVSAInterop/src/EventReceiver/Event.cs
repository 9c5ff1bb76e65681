using System;

namespace Pridavex.SB.VSAInterop.EventReceiver
{
	/// <summary>
	/// An event that an agent posts to EventReceiverWebService: its type, when it happened, a
	/// summary, the agent's id (a number sent as text), the sender's version and its attributes.
	/// </summary>
	[Serializable]
	public class Event
	{
		public Guid EventType;
		public DateTime EventDate;
		public string EventSummary;
		public string AgentGUID;
		public string SourceVersion;
		// An event posted without attributes keeps the empty list.
		public NameValuePair[] EventPropertyList = new NameValuePair[0];
	} // End Event class.
} // End namespace.
