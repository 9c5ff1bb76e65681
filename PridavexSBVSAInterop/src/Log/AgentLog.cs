/*
 * Inserts one row into the errorLog table through GenericClient per AddEntry call; the
 * two-argument overload stamps the entry with the current time.
 */
using System;
using System.Data.SqlClient;
using Pridavex.SB.VSAInterop.DB;


namespace Pridavex.SB.VSAInterop.Log
{
	public class AgentLog
	{
		public AgentLog
			(
			)
		{
		}
		
		public void AddEntry
			(
			string agentGuid,
			string entry
			)
		{
			// DateTime.Now is the server's local time, not UTC.
			AddEntry( agentGuid, entry, DateTime.Now );
		}

		public void AddEntry
			(
			string agentGuid,
			string entry,
			DateTime eventTime
			)
		{
			string newLogEntrySql =
				@"INSERT INTO errorLog 
							 (agentGuid, eventTime, description)
							 VALUES
							 (@agentGuid, @eventTime, @entry)";
			SqlCommand cmd = new SqlCommand( newLogEntrySql );
			// AddWithValue infers each parameter's SQL type from the .NET value passed.
			cmd.Parameters.AddWithValue( "agentGuid", agentGuid );
			cmd.Parameters.AddWithValue( "entry", entry );
			cmd.Parameters.AddWithValue( "eventTime", eventTime );
			
			GenericClient.ExecuteNonQuery( cmd );
		}
	} // End AgentLog class.
} // End namespace.
