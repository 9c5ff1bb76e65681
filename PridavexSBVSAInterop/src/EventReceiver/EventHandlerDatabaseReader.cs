using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Pridavex.Utility.ConnectionString;

namespace Pridavex.SB.VSAInterop.EventReceiver
{
	/// <summary>
	/// Reads the handler types registered for an event type from applicationEventHandlers and
	/// creates one instance of each. A handler type is named as Type.GetType takes it (with its
	/// assembly when it lives outside this one) and needs a parameterless constructor.
	/// </summary>
	public class EventHandlerDatabaseReader
	{
		public EventHandlerDatabaseReader
			(
			)
		{
		}

		public List<IEventHandler> ReadEventHandlers
			(
			Guid eventType
			)
		{
			List<string> typeNames = new List<string>();
			using( SqlConnection conn = (SqlConnection)ConnectionFactory.OpenDbConnection() )
			{
				SqlCommand command = new SqlCommand( "SELECT handlerType FROM applicationEventHandlers WHERE eventType = @eventType", conn );
				command.Parameters.AddWithValue( "@eventType", eventType );
				using( SqlDataReader reader = command.ExecuteReader() )
				{
					while( reader.Read() )
					{
						typeNames.Add( reader.GetString( 0 ) );
					}
				}
			}

			List<IEventHandler> result = new List<IEventHandler>();
			foreach( string typeName in typeNames )
			{
				result.Add( (IEventHandler)Activator.CreateInstance( Type.GetType( typeName, true ) ) );
			}
			return result;
		}
	} // End EventHandlerDatabaseReader class.
} // End namespace.
