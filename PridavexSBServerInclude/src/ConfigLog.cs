using System;
using System.Data.SqlClient;

namespace Pridavex.SB.ServerInclude {
    /// <summary>
    /// This is a static class by which it is very easy to add a configuration event to the system's log.
    /// </summary>
    [Obsolete("Use Pridavex.SB.VSAInterop.Log.ConfigLog")]
    public class ConfigLog {
		private ConfigLog() {}

		/// <summary>
		/// This adds an entry in the system's configuration log.
		/// </summary>
		/// <param name="agentGuid">GUID of the agent this configuration entry is for.</param>
		/// <param name="entry">Description of the entry.</param>
		static public void AddEntry(string agentGuid, string entry) {
			// Uses local server time, not UTC, so entries written through this overload carry the
			// server's time zone.
			AddEntry(agentGuid, entry, DateTime.Now);
		}

		/// <summary>
		/// This adds an entry in the system's configuration log.
		/// </summary>
		/// <param name="agentGuid">GUID of the agent this configuration entry is for.</param>
		/// <param name="entry">Description of the entry.</param>
		/// <param name="eventTime">Time the event occured.</param>
		static public void AddEntry(string agentGuid, string entry, DateTime eventTime) {
            string q = "INSERT INTO configLog " +
						" (agentGuid, eventTime, description) " +
                        " VALUES " +
						" (@agentGuid, @eventTime, @entry)";
			
			// One connection per entry with no transaction; each call is a single autocommitted
			// insert.
			using(SqlConnection cn=DatabaseUtilities.OpenConnection()) {
				SqlCommand cmd=new SqlCommand(q,cn);
				// AddWithValue infers the SQL type from the .NET value, so a null agentGuid or
				// entry will not be sent as DBNull and the insert will fail.
				cmd.Parameters.AddWithValue("agentGuid",agentGuid);
				cmd.Parameters.AddWithValue("entry",entry);
				cmd.Parameters.AddWithValue("eventTime",eventTime);
				cmd.ExecuteNonQuery();
			}
        }
	}
}
