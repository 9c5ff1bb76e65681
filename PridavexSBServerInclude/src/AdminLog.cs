using System;
using System.Data.SqlClient;

namespace Pridavex.SB.ServerInclude {
    /// <summary>
    /// This is a static class by which it is very easy to add an administrative event to the system's log.
    /// </summary>
    [Obsolete("Use Pridavex.SB.VSAInterop.Log.AdminLog")]
    public class AdminLog {
		private AdminLog() {}

		/// <summary>
		/// This adds an entry in the system's administrative log.
		/// </summary>
		/// <param name="adminName">Name of the user or system performing the administrative operation.</param>
		/// <param name="entry">Description of the entry. Usually starts with something like "Deleted column". And the ends in "(object-id=0)".</param>
		static public void AddEntry(string adminName, string entry) {
			// Uses local server time, not UTC.
			AddEntry(adminName, entry, DateTime.Now);
		}

		/// <summary>
		/// This adds an entry in the system's administrative log.
		/// </summary>
		/// <param name="adminName">Name of the user or system performing the administrative operation.</param>
		/// <param name="entry">Description of the entry. Usually starts with something like "Deleted column". And the ends in "(object-id=0)".</param>
		/// <param name="eventTime">Time the event occured.</param>
		static public void AddEntry(string adminName, string entry, DateTime eventTime) {
            string q = "INSERT INTO adminLog " +
						" (adminName, eventTime, description) " +
                        " VALUES " +
						" (@adminName, @eventTime, @entry)";

			// One connection per entry with no transaction; each call is a single autocommitted
			// insert.
			using(SqlConnection cn=DatabaseUtilities.OpenConnection()) {
				SqlCommand cmd=new SqlCommand(q,cn);
				// AddWithValue infers the SQL type from the .NET value, so a null adminName or
				// entry is not turned into DBNull.
				cmd.Parameters.AddWithValue("adminName",adminName);
				cmd.Parameters.AddWithValue("entry",entry);
				cmd.Parameters.AddWithValue("eventTime",eventTime);
				cmd.ExecuteNonQuery();
			}
        }
	}
}
