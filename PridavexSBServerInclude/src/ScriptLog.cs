using System;
using System.Data.SqlClient;
using Pridavex.SB.VSAInterop;

namespace Pridavex.SB.ServerInclude {

    /// <summary>
    /// Manages actually adding entries into the script log table.
    /// OBSOLETE: Use Pridavex.SB.VSAInterop.Log.ScriptLog.
    /// </summary>
    [Obsolete("Use Pridavex.SB.VSAInterop.Log.ScriptLog")]
    public class ScriptLog {

        public ScriptLog() {
        }

        /// <summary>
        /// Adds an entry with the specified properties, the time of 'now'.
        /// </summary>
        public void AddEntry(string agentGuid, long scriptId, string sessionId, string entry) {
            // The admin id comes from the session, and the event time is local server time from
            // DateTime.Now, not UTC.
            AddEntry(agentGuid, scriptId, DatabaseUtilities.GetLoggedInAdminId(sessionId), entry, DateTime.Now);

        }

        /// <summary>
        /// Adds an entry with the specified properties, the time of 'now'.
        /// </summary>
        public void AddEntry(string agentGuid, long scriptId, int adminId, string entry) {
            AddEntry(agentGuid, scriptId, adminId, entry, DateTime.Now);
        }

        /// <summary>
        /// Adds an entry with the specified properties.
        /// </summary>
        public void AddEntry(string agentGuid, long scriptId, int adminId, string entry, DateTime eventTime) {
            // Two lookups run on every call. adminInfo is used without a null check, so an unknown
            // admin id throws here before any row is written.
            string scriptName = DatabaseUtilities.GetScriptNameFromId(scriptId);
            AdminInfo adminInfo = DatabaseUtilities.GetAdminInfo(adminId);

            AddEntry(agentGuid, scriptId, scriptName, adminInfo.Name, entry, eventTime);
        }

        /// <summary>
        /// Adds an entry with the specified arguments. More generic version, for bridging; usage not endorsed
        /// in this fashion by developers.
        /// </summary>
        public void AddEntry(string agentGuid, long scriptId, string scriptName, string adminName, string entry, DateTime eventTime) {

            // The using block closes the connection even if the insert throws.
            using (SqlConnection connection = DatabaseUtilities.OpenConnection()) {

                // Values go in as parameters and are never concatenated, so quotes in the entry
                // text are stored as written.
                string command = "INSERT INTO scriptlog "+
                    " (agentGuid, eventTime, description, scriptName, actionAdmin, scriptId) "+
                    " VALUES "+
                    " (@agentGuid, @eventTime, @entry, @scriptName, @adminName, @scriptId)";

                SqlCommand sqlCommand = new SqlCommand(command, connection);

                // Parameters bind by name, so the order they are added in need not match the
                // column list.
                sqlCommand.Parameters.AddWithValue(@"agentGuid", agentGuid);
                sqlCommand.Parameters.AddWithValue(@"adminName", adminName);
                sqlCommand.Parameters.AddWithValue(@"entry", entry);
                sqlCommand.Parameters.AddWithValue(@"eventTime", eventTime);
                sqlCommand.Parameters.AddWithValue(@"scriptId", scriptId);
                sqlCommand.Parameters.AddWithValue(@"scriptName", scriptName);

                // The affected row count is ignored, and no identity is read back.
                sqlCommand.ExecuteNonQuery();
            }
        }
    }
}
