using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading;

namespace Pridavex.SB.VSAInterop.EventReceiver
{
	/// <summary>
	/// Process-wide receiver that records each event, then runs the handlers registered for its
	/// type, on a thread pool thread.
	/// </summary>
	public class EventReceiver
	{
		/// <summary>
		/// Returns as soon as the work item is queued. Recording errors never reach the caller and
		/// are only traced by ProcessEventThread.
		/// </summary>
		public void ReceiveEvent
			(
			Event receivedEvent
			)
		{
			//
			//	Create the info needed to process the event.
			//
			KeyValuePair<EventReceiver,Event> info = new KeyValuePair<EventReceiver,Event>( this, receivedEvent );

			//
			//	Queue a work item to handle this event on a thread pool thread.
			//
			ThreadPool.QueueUserWorkItem( m_threadFunction, info );
		}
		
		/// <summary>
		/// Only the first call sets the global; later arguments are ignored, so the first recorder
		/// and handler table stay for the life of the process.
		/// </summary>
		public static void CreateGlobal
			(
			EventRecorder eventRecorder,
			EventHandlerTable eventHandlerTable
			)
		{
			lock( m_criticalSection )
			{
				if( m_global == null )
				{
					m_global = new EventReceiver( eventRecorder, eventHandlerTable );
				}
			}
		}
		
		/// <summary>
		/// Returns null until CreateGlobal has run.
		/// </summary>
		public static EventReceiver GetGlobal
			(
			)
		{
			EventReceiver result;
			lock( m_criticalSection )
			{
				result = m_global;
			}
			return result;
		}
		
		
		private EventReceiver
			(
			EventRecorder eventRecorder,
			EventHandlerTable eventHandlerTable
			)
		{
			m_eventRecorder = eventRecorder;
			m_eventHandlerTable = eventHandlerTable;
		}

		/// <summary>
		/// Catches everything because an exception escaping a thread pool callback would end the
		/// process.
		/// </summary>
		private static void ProcessEventThread( Object state )
		{
			try
			{
				//
				//	State contains the EventReceiver to process the event and the event itself.
				//
				KeyValuePair<EventReceiver, Event> info = (KeyValuePair<EventReceiver, Event>)state;
				EventReceiver eventReceiver = info.Key;
				Event        receivedEvent = info.Value;

				//
				//	Process the event.
				//
				eventReceiver.ProcessEvent( receivedEvent );
			}
			catch( Exception ex )
			{
				Trace.Write( ex );
			}
		}

		/// <summary>
		/// Recording comes before the handlers, so a handler sees only events that were stored. Any
		/// failure in either step is wrapped with the event's details.
		/// </summary>
		internal void ProcessEvent
			(
			Event receivedEvent
			)
		{
			try
			{
				//
				//	Record the event.
				//
				m_eventRecorder.RecordEvent( receivedEvent );
			
				//
				//	Get the event handlers.
				//
				List<IEventHandler> eventHandlerList = m_eventHandlerTable.GetEventHandlerList( receivedEvent.EventType );
			
				//
				//	Run the event handlers.
				//
				foreach( IEventHandler eventHandler in eventHandlerList )
				{
					eventHandler.HandleEvent( receivedEvent );
				}
			}
			catch( Exception ex )
			{
				throw new ProcessEventException( receivedEvent, ex );
			}
		}

		private readonly EventRecorder m_eventRecorder;
		private readonly EventHandlerTable m_eventHandlerTable;
		private static readonly WaitCallback m_threadFunction = new WaitCallback( ProcessEventThread );
		private static object m_criticalSection = new Object();
		private static EventReceiver m_global;
	} // End class.
} // End namespace.
