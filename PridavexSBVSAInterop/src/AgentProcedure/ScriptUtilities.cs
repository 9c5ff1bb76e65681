using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace Pridavex.SB.VSAInterop.AgentProcedure
{
    /// <summary>
    /// This class is used to delete scripts by name or by id
    /// </summary>
    public class ScriptUtilities
    {
        /// <summary>
        /// Deletes all scripts with the given name.
        /// </summary>
        public static void DeleteScriptByName(string scriptName)
        {
            // Get the ids of the scripts with this name
            List<long> scriptIDs = new List<long>();

            // Get Data
            String sqlSelect = @"SELECT scriptId FROM scriptIdTab WHERE scriptName = @scriptName";
            // More than one script can share a name, and every match is removed.
            var selectCommand = new SqlCommand(sqlSelect);
            selectCommand.Parameters.Add(new SqlParameter("scriptName", scriptName));
            using (DataTable dt = DB.GenericClient.ExecuteDataTable(selectCommand))
            {
                foreach (DataRow row in dt.Rows)
                {
                    // The ids are collected first and the table is disposed before any delete
                    // runs.
                    scriptIDs.Add(Convert.ToInt64(row["scriptId"]));
                }
            }

            foreach (long id in scriptIDs)
            {
                DeleteScriptById(id);
            }
        }

        /// <summary>
        /// Deletes a script by its id
        /// </summary>
        public static void DeleteScriptById(long scriptId)
        {
            // Remove From Hermes First
            if (Pridavex.SB.VSAInterop.KServer.VSAVersion.GetVSAVersionAsInt() >= 6000000)
            {
                // Only for server versions at or above 6000000, schedule entries are removed from
                // Hermes, and this happens before the script rows are deleted.
                const string calendarScheduleIDQuery = @"
									SELECT
											o.id
										FROM		
											orgCalendarSchedule o
										WHERE
											o.scriptId = @scriptId";
                SqlParameter[] parameters = new SqlParameter[] { new SqlParameter("scriptId", scriptId)};

                Scheduler.HermesScheduler.RemoveFromHermes(calendarScheduleIDQuery, parameters);
            }

            // Five statements in one batch, run as one command on the script id.
            String sqlToDeleteAll = @"DELETE FROM scriptIdTab WHERE scriptId = @scriptId;
								DELETE FROM scriptIf WHERE scriptId = @scriptId;
								DELETE FROM scriptThenElse WHERE scriptId = @scriptId;
								DELETE FROM scriptAssignment WHERE scriptId = @scriptId;
								DELETE FROM scriptDoneAction WHERE scriptId = @scriptId";

            SqlCommand deleteAll = new SqlCommand(sqlToDeleteAll);
            deleteAll.Parameters.Add(new SqlParameter("scriptId", scriptId));

            DB.GenericClient.ExecuteNonQuery(deleteAll);
        }
    }
}
