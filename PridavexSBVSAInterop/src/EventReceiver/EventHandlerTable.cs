using System;
using System.Collections.Generic;

namespace Pridavex.SB.VSAInterop.EventReceiver
{
	/// <summary>
	/// The handlers of each event type, read from the database the first time the type is asked
	/// for and kept for the life of the table.
	/// </summary>
	public class EventHandlerTable
	{
		public EventHandlerTable
			(
			EventHandlerDatabaseReader eventHandlerReader
			)
		{
			m_eventHandlerReader = eventHandlerReader;
		}

		public List<IEventHandler> GetEventHandlerList
			(
			Guid eventType
			)
		{
			lock( m_table )
			{
				List<IEventHandler> result;
				if( !m_table.TryGetValue( eventType, out result ) )
				{
					result = m_eventHandlerReader.ReadEventHandlers( eventType );
					m_table.Add( eventType, result );
				}
				return result;
			}
		}

		private readonly EventHandlerDatabaseReader m_eventHandlerReader;
		private readonly Dictionary<Guid, List<IEventHandler>> m_table = new Dictionary<Guid, List<IEventHandler>>();
	} // End EventHandlerTable class.
} // End namespace.
