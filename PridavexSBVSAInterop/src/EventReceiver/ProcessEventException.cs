/*
 * Wraps a failure from EventReceiver.ProcessEvent, keeping it as the inner exception, with a
 * message listing the event's type, date, summary, agent GUID and source version, strings quoted
 * and null strings shown empty.
 */
using System;

namespace Pridavex.SB.VSAInterop.EventReceiver
{
	public class ProcessEventException : ApplicationException
	{
		public ProcessEventException
			(
			Event receivedEvent,
			Exception innerException
			)
			: base
			(
			GetEventAsString( receivedEvent ),
			innerException
			)
		{
		}

		private static string GetEventAsString
			(
			Event receivedEvent
			)
		{
			return "Event Type = '" + receivedEvent.EventType.ToString()     + "'. " +
				"Event Date = " + receivedEvent.EventDate.ToString()         + ". " +
				"Event Summary = '" + receivedEvent.EventSummary      + "'. " +
				"Agent GUID = '" + receivedEvent.AgentGUID            + "'. " +
				"Source Version = '" + receivedEvent.SourceVersion    + "'.";
		}
	} // End ProcessEventException class.
} // End namespace.
