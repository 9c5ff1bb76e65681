/*
 * Exposes event delivery as an ASP.NET web method that hands each event to the shared
 * EventReceiver and answers with a status string.
 */
using System;
using System.Diagnostics;
using System.Web.Services;

namespace Pridavex.SB.VSAInterop.EventReceiver
{
	[WebService
		( Namespace = "http://localhost" )
	]
	public class EventReceiverWebService : WebService
	{
		public EventReceiverWebService
			(
			)
		{
			//
			//	Create the global object instance.
			//
			EventRecorder eventRecorder = new EventDatabaseRecorder();
			EventHandlerDatabaseReader eventHandlerReader = new EventHandlerDatabaseReader();
			EventHandlerTable eventHandlerTable = new EventHandlerTable( eventHandlerReader );
			// CreateGlobal builds the receiver only on its first call, so later service instances
			// reuse it and discard the recorder and table built here.
			EventReceiver.CreateGlobal( eventRecorder, eventHandlerTable );
		}
		
		[WebMethod]
		public string ReceiveEvent( Event receivedEvent )
		{
			try
			{
				EventReceiver.GetGlobal().ReceiveEvent( receivedEvent );
				// Success only means the event was queued; processing errors are traced later by
				// the worker thread, not returned.
				return m_successResponseMessage;
			}
			catch( Exception ex )
			{
				Trace.Write( ex );
				return m_failureResponseMessage;
			}
		}

		private static readonly string m_successResponseMessage = "Success";
		private static readonly string m_failureResponseMessage = "Failed";
	} // End class.
} // End namespace.
