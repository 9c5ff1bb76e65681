using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Newtonsoft.Json;
using Pridavex.SB.VSAInterop.DB;
using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.AgentProcedure;
using System.Web;
using Pridavex.SB.VSAInterop.Browser;
using Pridavex.SB.VSAInterop.Security;
using Pridavex.SB.VSAInterop.KServer;

namespace Pridavex.SB.VSAInterop.Scheduler
{
	/// <summary>
	/// Static helpers that read and write the scriptAssignment table, one row per script and agent,
	/// for scripts queued on managed machines and on the server itself.
	/// </summary>
	public class ClassicScheduler
	{
        /// <summary>
        /// Time needed to compute Perpetual recurrence in Classic Scheduler.
        /// Equals to duration 24 hours converted in seconds.
        /// </summary>
        private const int SECONDS_IN_A_DAY = 24 * 60 * 60;

        /// <summary>
        /// Minimum Pridavex version for Script Priority. 
        /// Add "scriptPriority" column to the Scheduler Insert. 
        /// </summary>
        private const int SCRIPT_PRIORITY_MINIMUM_SUPPORTED_VERSION = 5090 * 1000 + 119;

        /// <summary>
        /// Cache property for queries into ScriptAssignment Table.
        /// </summary>
        private static string m_scriptAssignmentSql = null;

        /// <summary>
        /// DO NOT USE
        /// </summary>
        private ClassicScheduler()
        {
        }

        /// <summary>
        /// Builds the insert query for the ScriptAssignment table.
        /// </summary>
        /// <returns></returns>
	    public static string GetScriptAssignmentSql()
	    {
            // The text is built once per process and then reused, so a change in the reported
            // version only takes effect after a restart. Concurrent first calls may each build it,
            // but they produce the same text.
            if (String.IsNullOrEmpty(m_scriptAssignmentSql))
            {
                var columns = new List<string>();
                columns.AddRange(new[] {"scriptId", "agentGuid", "execScriptTime", "runcount",
	                                                                 "loglevel", "execPeriod", "actionAdmin"});

                // This check must stay in step with the one in ScheduleScript that adds the
                // scriptPriority parameter. The column and its parameter are either both present
                // or both absent. 5090 * 1000 + 119 gives 5090119.
                if (VSAVersion.GetVSAVersionAsInt() >= SCRIPT_PRIORITY_MINIMUM_SUPPORTED_VERSION)
                {
                    columns.Add("scriptPriority");
                }

                var columnsArray = columns.ToArray();

                // Each column is matched by a parameter of the same name. Without priority this
                // gives "(scriptName, scriptId, agentGuid, execScriptTime, runcount, loglevel,
                // execPeriod, actionAdmin) VALUES (NULL, @scriptId, @agentGuid, ...)".
                // SCOPE_IDENTITY returns the id of the row just inserted.
                m_scriptAssignmentSql =
                    string.Format(@"
														INSERT INTO scriptAssignment
															(scriptName, {0})
														VALUES
															(NULL, @{1});

														SELECT SCOPE_IDENTITY()",
                                  string.Join(", ", columnsArray), string.Join(", @", columnsArray));
            }

            return m_scriptAssignmentSql;
	    }
        
        /// <summary>
        /// Schedule script which will be execute once.
        /// </summary>
        /// <param name="scriptId"></param>
        /// <param name="agentGuid"></param>
        /// <param name="execScriptTime"></param>
        /// <returns></returns>
		public static long ScheduleScript(long scriptId, string agentGuid, DateTime execScriptTime)
		{
		    // Passing nulls applies the defaults below: one run, log level 0, a 24-hour period,
		    // "*System*" as the admin and priority 0.
		    return ScheduleScript(scriptId, agentGuid, execScriptTime, null, null, null, null);
		}
        
        /// <summary>
        /// See <see cref="ScheduleScript(long, string, DateTime)"/>
        /// </summary>
        /// <param name="scriptId"></param>
        /// <param name="agentGuid"></param>
        /// <param name="execScriptTime"></param>
        /// <param name="runCount"></param>
        /// <param name="logLevel"></param>
        /// <param name="execPeriod"></param>
        /// <returns></returns>
        public static long ScheduleScript(long scriptId, string agentGuid, DateTime execScriptTime, int? runCount, int? logLevel, TimeSpan? execPeriod)
        {
            return ScheduleScript(scriptId, agentGuid, execScriptTime, runCount, logLevel, execPeriod, null);
        }

        /// <summary>
        /// See <see cref="ScheduleScript(long, string, DateTime)"/>
        /// </summary>
        /// <param name="scriptId"></param>
        /// <param name="agentGuid"></param>
        /// <param name="execScriptTime"></param>
        /// <param name="runCount"></param>
        /// <param name="logLevel"></param>
        /// <param name="execPeriod"></param>
        /// <param name="actionAdmin"></param>
        /// <returns></returns>
        public static long ScheduleScript(long scriptId, string agentGuid, DateTime execScriptTime, int? runCount, int? logLevel, TimeSpan? execPeriod, string actionAdmin)
        {
            return ScheduleScript(scriptId, agentGuid, execScriptTime, runCount, logLevel, execPeriod, actionAdmin, null);
        }

        /// <summary>
        /// See <see cref="ScheduleScript(long, string, DateTime)"/>
        /// </summary>
        /// <param name="scriptId"></param>
        /// <param name="agentGuid"></param>
        /// <param name="execScriptTime"></param>
        /// <param name="runCount"></param>
        /// <param name="logLevel"></param>
        /// <param name="execPeriod"></param>
        /// <param name="actionAdmin"></param>
        /// <param name="scriptPriority"></param>
        /// <returns></returns>
        public static long ScheduleScript(long scriptId, string agentGuid, DateTime execScriptTime, int? runCount, int? logLevel, TimeSpan? execPeriod, string actionAdmin, int? scriptPriority)
		{
            // Parameters are bound by name, so the order in which they are added does not matter.
            // Every name in the cached INSERT must still be supplied.
            SqlCommand command = new SqlCommand(ClassicScheduler.GetScriptAssignmentSql());
            
            // Backward compatibility check for script priority.
            // If the choosen script priority does not fit between max and min value
            // or Pridavex version does not support script priority just ignore it.
            if (VSAVersion.GetVSAVersionAsInt() >= SCRIPT_PRIORITY_MINIMUM_SUPPORTED_VERSION)
            {
                // Backward compatibility, inside Pridavex, if we pass 0 script priority value
                // will switch on default behavior and RC is working as before.
                command.Parameters.AddWithValue("scriptPriority", scriptPriority ?? 0);
            }

            // schedule a script as a one-off.  Note that Exec Period = 24 hours is really
            // what makes this happen once.  If we put in a minimum, it runs repeatedly 
            // every minute
            int iExecPeriodSecs = SECONDS_IN_A_DAY;

            // convert the exec period if it is specified
            if (execPeriod != null)
            {
                // A span whose seconds exceed the Int32 range makes Convert throw. The catch then
                // keeps the 24-hour default, so an oversized period quietly becomes one day.
                try
                {
                    // Seconds are rounded to the nearest whole number, so 1.5 hours gives 5400 and
                    // 2.5 seconds gives 2 (round half to even).
                    iExecPeriodSecs = Convert.ToInt32(((TimeSpan)execPeriod).TotalSeconds);
                }
                catch { }
            }

            // add the last few params
            command.Parameters.AddRange(new SqlParameter[] {
                new SqlParameter("scriptId", scriptId),
                new SqlParameter("agentGuid", agentGuid),
                new SqlParameter("execScriptTime", execScriptTime),
                new SqlParameter("runCount", runCount ?? 1),
                new SqlParameter("logLevel", logLevel ?? 0),
                new SqlParameter("execPeriod", iExecPeriodSecs),
                new SqlParameter("actionAdmin", actionAdmin ?? "*System*")
            });

            // The value is the SCOPE_IDENTITY of the new row, which comes back as a decimal and is
            // narrowed to long here.
            object scheduleId = GenericClient.ExecuteScalar(command);
            return Convert.ToInt64(scheduleId);
		}

        /// <summary>
        /// ClassicScheduler is  a peculiar beast in that it wants you to use "schedule" even for things that are not scheduled, but
        /// rather are assigned to run right away.  ha
        /// This method is here is add kapabilities.
        /// </summary>
        /// <param name="scriptId"></param>
        /// <param name="agentGuid"></param>
        /// <param name="execScriptTime"></param>
        public static void ScheduleScriptWithoutDuplicate(long scriptId, string agentGuid, DateTime execScriptTime)
        {
            ScheduleScriptWithoutDuplicate(scriptId, agentGuid, execScriptTime, null, null, null, null);
        }

        /// <summary>
        /// See <see cref="ScheduleScriptWithoutDuplicate(long, string, DateTime)"/>
        /// </summary>
        /// <param name="scriptId"></param>
        /// <param name="agentGuid"></param>
        /// <param name="execScriptTime"></param>
        /// <param name="runCount"></param>
        /// <param name="logLevel"></param>
        /// <param name="execPeriod"></param>
        public static void ScheduleScriptWithoutDuplicate(long scriptId, string agentGuid, DateTime execScriptTime, int? runCount, int? logLevel, TimeSpan? execPeriod)
        {
            ScheduleScriptWithoutDuplicate(scriptId, agentGuid, execScriptTime, runCount, logLevel, execPeriod, null);
        }

        /// <summary>
        /// See <see cref="ScheduleScriptWithoutDuplicate(long, string, DateTime)"/>
        /// </summary>
        /// <param name="scriptId"></param>
        /// <param name="agentGuid"></param>
        /// <param name="execScriptTime"></param>
        /// <param name="runCount"></param>
        /// <param name="logLevel"></param>
        /// <param name="execPeriod"></param>
        /// <param name="actionAdmin"></param>
        public static void ScheduleScriptWithoutDuplicate(long scriptId, string agentGuid, DateTime execScriptTime, int? runCount, int? logLevel, TimeSpan? execPeriod, string actionAdmin)
        {
            // When a row already exists for this script and agent, only its time is moved. The run
            // count, log level, period and admin on that row are kept and the values passed here
            // are ignored. Otherwise one new row is inserted.
            string sqlCommand =            
                            @"	IF EXISTS (SELECT scriptId FROM scriptAssignment WHERE scriptId = @scriptId AND agentGuid = @agentGuid)
												BEGIN
													UPDATE scriptAssignment 
													SET execScriptTime = @execScriptTime
													WHERE scriptId = @scriptId AND agentGuid = @agentGuid 
												END
												ELSE
												BEGIN
													INSERT INTO scriptAssignment
													(scriptId,  agentGuid,  execScriptTime,  runcount,  loglevel,  execPeriod,  actionAdmin)
													VALUES
													(@scriptId, @agentGuid, @execScriptTime, @runCount, @logLevel, @execPeriod, @actionAdmin)
												END";

            SqlCommand command = new SqlCommand(sqlCommand);

            // A null period is stored as the 24-hour one-off default, as in ScheduleScript.
            // There is no catch, so a period beyond the Int32 range of seconds throws.
            command.Parameters.AddRange(new SqlParameter[] {
                new SqlParameter("scriptId", scriptId),
                new SqlParameter("agentGuid", agentGuid),
                new SqlParameter("execScriptTime", execScriptTime),
                new SqlParameter("runCount", runCount ?? 1),
                new SqlParameter("logLevel", logLevel ?? 0),
				new SqlParameter("execPeriod", execPeriod.HasValue ? Convert.ToInt32(((TimeSpan)execPeriod).TotalSeconds) : SECONDS_IN_A_DAY),
                new SqlParameter("actionAdmin", actionAdmin ?? "*System*")
            });

            GenericClient.ExecuteNonQuery(command);
        }

        /// <summary>
        /// Uses the same defaults as ScheduleScript, with the admin taken from actionAdmin.
        /// </summary>
        public static void ScheduleScriptForAgentsInMachChecks(long scriptId, DateTime execScriptTime, AdminInfo actionAdmin)
        {
            ScheduleScriptForAgentsInMachChecks(scriptId, execScriptTime, null, null, null, actionAdmin);
        }
        
		/// <summary>
		/// Inserts one row for every agent that the given admin has selected in machChecks. If no
		/// agents are selected, nothing is inserted and no error is raised. actionAdmin must not be
		/// null, because both its Name and ID are read.
		/// </summary>
		public static void ScheduleScriptForAgentsInMachChecks(long scriptId, DateTime execScriptTime, int? runCount, int? logLevel, TimeSpan? execPeriod, AdminInfo actionAdmin) 
		{
			string sqlCommand = 
				@"	INSERT INTO scriptAssignment
								( agentGuid, scriptId, execScriptTime, runCount, logLevel, execPeriod, actionAdmin)
								(
									SELECT agentGuid, @scriptId, @execScriptTime, @runCount, @logLevel, @execPeriod, @actionAdmin
									FROM machChecks WHERE sessionAdminId = @adminId
								)";

			SqlCommand command = new SqlCommand(sqlCommand);

			// schedule a script as a one-off.  Note that Exec Period = 24 hours is really
			// what makes this happen once.  If we put in a minimum, it runs repeatedly 
			// every minute
			int iExecPeriodSecs = SECONDS_IN_A_DAY;				

			// convert the exec period if it is specified
			if (execPeriod != null)
			{
				// Same conversion as in ScheduleScript. An out-of-range period falls back to 86400
				// seconds.
				try
				{
					iExecPeriodSecs = Convert.ToInt32(((TimeSpan)execPeriod).TotalSeconds);
				}
				catch {}
			}

			// add the last few params
			command.Parameters.AddRange(new SqlParameter[] {
																																					new SqlParameter("scriptId", scriptId),
																																					new SqlParameter("execScriptTime", execScriptTime),
																																					new SqlParameter("runCount", runCount ?? 1),
																																					new SqlParameter("logLevel", logLevel ?? 0),
																																					new SqlParameter("execPeriod", iExecPeriodSecs),
                   new SqlParameter("actionAdmin", actionAdmin.Name),
                   new SqlParameter("adminId", actionAdmin.ID) 
			                                                   });			

			GenericClient.ExecuteNonQuery(command);
        
		}

		/// <summary>
		/// Moves every row for this script and agent, and returns how many rows changed. A result
		/// of 0 means nothing was scheduled.
		/// </summary>
		public static int RescheduleScript(long scriptId, string agentGuid, DateTime newTime)
		{
			SqlCommand command = new SqlCommand(
				@"UPDATE scriptAssignment SET execScriptTime = @execScriptTime WHERE
					scriptId = @scriptId AND agentGuid = @agentGuid");

			command.Parameters.AddRange(new SqlParameter[] {
				new SqlParameter("scriptId", scriptId),
				new SqlParameter("agentGuid", agentGuid),
				new SqlParameter("execScriptTime", newTime)
																					 });
			return GenericClient.ExecuteNonQuery(command);
		}

		/// <summary>
		/// Targets a single row by its identity id, for example the value returned by
		/// ScheduleScript. Returns the number of rows changed, either 0 or 1.
		/// </summary>
		public static int RescheduleScriptById(long scriptAssignmentId, DateTime newTime)
		{

		  SqlCommand command = new SqlCommand(@"UPDATE scriptAssignment SET execScriptTime = @execScriptTime
				  WHERE id = @scriptAssignmentId");

		  command.Parameters.AddRange(new SqlParameter[] {
												  new SqlParameter("scriptAssignmentId", scriptAssignmentId),
												  new SqlParameter("execScriptTime", newTime)
												});
		  return GenericClient.ExecuteNonQuery(command);
    }

        /// <summary>
        /// Removes every matching row. Calling this when nothing is scheduled does nothing.
        /// </summary>
        public static void CancelScript(long scriptId, string agentGuid)
		{
			SqlCommand command = new SqlCommand(
				@"DELETE FROM scriptAssignment WHERE
					scriptId = @scriptId AND agentGuid = @agentGuid");

			command.Parameters.AddRange(new SqlParameter[] {
				new SqlParameter("scriptId", scriptId),
				new SqlParameter("agentGuid", agentGuid)
																					 });
			GenericClient.ExecuteNonQuery(command);
		}

		#region Script on KSERVER

		/// <summary>
		/// High priority channel for script execution
		/// Specify this channel when using ScheduleScript
		/// If this channel is not specified when executing headless scripts on the KServer 
		///   executing interactive scripts at the same time may cause failures
		/// </summary>
		public static readonly int HIGH_PRIORITY_CHANNEL = 1;

		/// <summary>
		/// Schedule a one-off script to run on the KSERVER.  
		/// </summary>
		/// <param name="scriptId">Script id of the script to run</param>
		/// <param name="execScriptTime">Time to run the script</param>
		public static void ScheduleScriptOnKServer(long scriptId, DateTime execScriptTime)
		{
			// The server is addressed through this fixed agent id. The reschedule method below
			// must use the same value so that it finds these rows.
			ScheduleScript(scriptId, KServerGuid.Value, execScriptTime);
		}

		/// <summary>
		/// Schedule a script to run on the KSERVER.  
		/// </summary>
		/// <param name="scriptId">Script id of the script to run</param>
		/// <param name="execScriptTime">Time to run the script</param>
		/// <param name="runCount">How many times to run the script</param>
		/// <param name="logLevel">Log level of the script</param>
		/// <param name="execPeriod">How frequently the script should run</param>
		public static void ScheduleScriptOnKServer(long scriptId, DateTime execScriptTime, int? runCount, int? logLevel, TimeSpan? execPeriod)
		{
			ScheduleScript(scriptId, KServerGuid.Value, execScriptTime, runCount, logLevel, execPeriod);
		}

		/// <summary>
		/// Reschedules an existing KServer script to start at a new time
		/// </summary>
		/// <param name="scriptId">Script id of the script to reschedule</param>
		/// <param name="newTime">New time to execute the scheduled script</param>
		/// <returns>The result of the update command</returns>
		public static int RescheduleScriptOnKServer(long scriptId, DateTime newTime)
		{
			// Only rows stored under the server's fixed agent id are moved.
			return RescheduleScript(scriptId, KServerGuid.Value, newTime);
		}

		#endregion
	}
}
