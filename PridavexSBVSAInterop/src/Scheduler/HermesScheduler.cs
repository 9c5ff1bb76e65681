using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Pridavex.SB.VSAInterop.KServer;
using Pridavex.SB.VSAInterop.DB;
using Pridavex.SB.VSAInterop.Admin;
using System.Data;
using Pridavex.Utility.Scheduler;
using Pridavex.SB.VSAInterop.Browser;
using Pridavex.SB.VSAInterop.AgentProcedure;
using Pridavex.SB.VSAInterop.Security;

namespace Pridavex.SB.VSAInterop.Scheduler
{
	/// <summary>
	/// Schedules and cancels work through SchedulerHelpers and the orgCalendarSchedule /
	/// Hermes.Event tables, acting as the admin of the current session.
	/// </summary>
	public class HermesScheduler
	{
        /// <summary>
		/// Schedule a Hermes endpoint to run now
		/// </summary>
		/// <param name="hermesEndPoint">The endpoint to schedule with hermes</param>
		/// <param name="agentGuid">The agent to schedule the endpoint on</param>
		/// <param name="endPointDescription">The description of the endpoint</param>
		/// <returns>True if the endpoint was successfully scheduled, otherwise false</returns>
		public static bool ScheduleHermesEndPointNow(string hermesEndPoint, string agentGuid, out string endPointDescription)
		{
		    // A null schedulerData is passed straight through to the scheduling engine.
		    return ScheduleHermesEndPoint(hermesEndPoint, null, agentGuid, out endPointDescription);
		}

        /// <summary>
        /// Schedule a Hermes endpoint at a specific time
        /// </summary>
        /// <param name="hermesEndPoint">The endpoint to schedule with hermes</param>
        /// <param name="schedulerData">Scheduler JSON string.</param>
        /// <param name="agentGuid">The agent to schedule the endpoint on</param>
        /// <param name="endPointDescription">The description of the endpoint</param>
        /// <returns>True if the endpoint was successfully scheduled, otherwise false</returns>
        public static bool ScheduleHermesEndPoint(string hermesEndPoint, string schedulerData, string agentGuid, out string endPointDescription)
        {
            endPointDescription = null;
            String endPointData = null;
            String endPoint = null;

            // get our admin ids
            int sessionId = VSASession.GetSessionId();
			AdminInfo adminInfo = AdminInfo.GetLoggedInAdminInfo(sessionId);

            // With no '|', the text is a description already stored for this agent. With
            // "description|endpoint", it is a custom endpoint and its data is built here. Any
            // other number of parts returns false.
            string[] splitEndpoint = hermesEndPoint.Split('|');
            // pre-made protocol - add a scheduling record in the database
            if (splitEndpoint.Length == 1)
            {
                // find our endpoint name / data
                endPointDescription = hermesEndPoint;
                String sqlEndPoints =
                    @"	SELECT TOP 1 e.EventEndPoint, e.Data
									FROM
										orgCalendarSchedule o
											INNER JOIN
										Hermes.Event e  
											ON e.orgCalendarScheduleId = o.ID
									WHERE
										o.rowDesc = @rowDesc
											AND
										o.agentGuid = @agentGuid";

                // run our command
                SqlCommand commandEndPoints = new SqlCommand(sqlEndPoints);
                commandEndPoints.Parameters.AddRange(new SqlParameter[]{
					new SqlParameter("rowDesc", endPointDescription),
					new SqlParameter("agentGuid", agentGuid),
				});

                DataTable dt = GenericClient.ExecuteDataTable(commandEndPoints);
                // Both no match and more than one match return false. TOP 1 limits the result to a
                // single row, so only a missing row fails here.
                if (dt.Rows.Count != 1)
                {
                    return false;
                }

                endPoint = Convert.ToString(dt.Rows[0]["EventEndPoint"]);
                endPointData = Convert.ToString(dt.Rows[0]["Data"]);
            }
            // custom protocol - call into the scheduling engine
            else if (splitEndpoint.Length == 2)
            {
                endPointDescription = splitEndpoint[0];
                endPoint = splitEndpoint[1];
                // For example, agent 42 and admin "jdoe" give "AgentGuid=42;AdminName=jdoe".
                endPointData = "AgentGuid=" + agentGuid + ";AdminName=" + adminInfo.Name;
            }
            else
            {
                return false;
            }
			
			// schedule it on the agent
			SchedulerHelpers scheduler = new SchedulerHelpers();
			string status = scheduler.scheduleTaskOnAgent(schedulerData, agentGuid, adminInfo.ID, sessionId, endPointDescription, endPoint, endPointData);

            // A null status is taken as success and any other text as failure.
            return status == null;
        }
		
		/// <summary>
		/// Cancels the scheduled of an endpoint on an agent
		/// </summary>
		/// <param name="hermesEndPoint">The endpoint to schedule with hermes</param>
		/// <param name="agentGuid">The agent to schedule the endpoint on</param>
		public static void CancelHermesEndPoint(string hermesEndPoint, string agentGuid)
		{
			SqlCommand command = new SqlCommand("EXEC deleteAgentTaskSchedulingData @agentGuid, @hermesEndPoint");
			command.Parameters.AddRange( new SqlParameter[] {
				new SqlParameter("hermesEndPoint", hermesEndPoint),
				new SqlParameter("agentGuid", agentGuid)
				});
			GenericClient.ExecuteNonQuery(command);
		}

		/// <summary>
		/// Schedule a script to run on an agent at a specific time
		/// </summary>
		/// <param name="scriptId">The id of the script to run</param>
		/// <param name="agentGuid">The agentGuid of agent to run the script on</param>
		/// <param name="schedulerData">Scheduler JSON string.</param>
		public static void ScheduleScript(long scriptId, string agentGuid, string schedulerData)
		{
			// get our admin ids
			int sessionId = VSASession.GetSessionId();
			AdminInfo adminInfo = AdminInfo.GetLoggedInAdminInfo(sessionId);

			string scriptTitle = Script.GetScriptNameFromId(scriptId);

			// schedule it on the agent
			SchedulerHelpers scheduler = new SchedulerHelpers();
            // A null status or any text containing "fail", in any case, is treated as failure and
            // raised as an exception. Any other text counts as success.
            string status = scheduler.createScheduleForAgent(schedulerData, scriptId, scriptTitle, agentGuid, adminInfo.ID, sessionId);

            // see if the scheduling worked
            if ((status == null) || (status.ToLowerInvariant().IndexOf("fail") >= 0))
            {
                throw new Exception(string.Format("Scheduling agent procedure failed with error: {0}", status));
            }
		}

        /// <summary>
        /// Schedule a script to run on the machine checks
        /// </summary>
        /// <param name="scriptId">The id of the script to run</param>
        /// <param name="schedulerData">Scheduler JSON string.</param>
        public static void ScheduleScriptForAgentsInMachChecksTable(long scriptId, string schedulerData)
		{
			// get our admin ids
			int sessionId = VSASession.GetSessionId();
            AdminInfo adminInfo = AdminInfo.GetLoggedInAdminInfo(sessionId);

			string scriptTitle = Script.GetScriptNameFromId(scriptId);

			
			// schedule it on the agent
            SchedulerHelpers scheduler = new SchedulerHelpers();
            string status = scheduler.createScheduleForAgentsInMachChecksTable(schedulerData, scriptId, scriptTitle, adminInfo.ID, sessionId);
			
			// see if the scheduling worked
			if ((status == null) || (status.ToLowerInvariant().IndexOf("fail") >= 0))
			{
				throw new Exception(String.Format("Scheduling agent procedure failed with error: {0}", status));
			}
		}

		/// <summary>
		/// Cancels the scheduled of a script on an agent
		/// </summary>
		/// <param name="scriptId">The id of the script to cancel</param>
		/// <param name="agentGuid">The agent to cancel the script on</param>
		public static void CancelScript(long scriptId, string agentGuid)
		{
			// The procedure and the DELETE run as one batch, so both the calendar scheduling data
			// and any classic scriptAssignment rows for this script and agent are removed.
			SqlCommand command = new SqlCommand(
				@"
				EXEC deleteScriptSchedulingData @agentGuid, @scriptId;

				DELETE FROM scriptAssignment WHERE
					scriptId = @scriptId AND agentGuid = @agentGuid");

			command.Parameters.AddRange(new SqlParameter[] {
				new SqlParameter("scriptId", scriptId),
				new SqlParameter("agentGuid", agentGuid)
                                                           });

			GenericClient.ExecuteNonQuery(command);
		}

        /// <summary>
        /// Cancels the scheduled execution of a script on a machine group
        /// </summary>
        /// <param name="scriptId">The id of the script to cancel</param>
        public static void CancelScriptForAgentsInMachChecksTable(long scriptId)
		{
            // 1. Delete anything in hermes
            String orgCalendarSql =
                    @"	SELECT
												o.id
											FROM		
												orgCalendarSchedule o
											WHERE
												o.scriptId = @scriptId
													AND
												o.agentGuid IN (
													SELECT
														agentGuid
													FROM
														machChecks
													WHERE
														sessionAdminId = @adminId
												)";
            // The Hermes rows and the scriptAssignment rows are both limited to the agents that
            // the current admin has selected in machChecks.
            SqlParameter[] sqlParams = new SqlParameter[] {
				new SqlParameter("scriptId", scriptId),
                new SqlParameter("adminId", AdminInfo.GetLoggedInAdminInfo().ID)
			};
            // The selector must return orgCalendarSchedule ids and must use only the @scriptId and
            // @adminId parameters.
            RemoveFromHermes(orgCalendarSql, sqlParams);

            // 2. Delete anything in scriptAssignment
            String deleteAssignmentsSql =
                    @"	DELETE FROM
									scriptAssignment
								WHERE
									scriptId = @scriptId
										AND
									agentGuid IN (
										SELECT
											agentGuid
										FROM
											machChecks
										WHERE
											sessionAdminId = @adminId
									)";

            SqlCommand command = new SqlCommand(deleteAssignmentsSql);
            command.Parameters.AddRange(sqlParams);
            GenericClient.ExecuteNonQuery(command);

		}

        /// <summary>
        /// Deletes a set of rows from the Hermes tables.
        /// Will work on either a single row or any subselect which starts with orgCalendarSchedule.id
        /// </summary>
        /// <param name="orgCalendarSelector">Via a subselect or via a direct value, the rows which should be deleted.</param>
        /// <param name="sqlParams">Params which get passed to the commands which will delete the rows.</param>
        public static void RemoveFromHermes(string orgCalendarSelector, SqlParameter[] sqlParams)
        {
            // Tables are cleared from child to parent. orgCalendarSchedule goes last because the
            // selector reads from it; deleting it first would leave the later subselects empty and
            // the dependent rows in place.
            string sql;
            SqlCommand command;

            // 1. Delete data from EventInstanceHistory table
            sql = string.Format(@"DELETE FROM Hermes.EventInstanceHistory
									WHERE orgCalendarScheduleId IN ({0})", orgCalendarSelector);
            command = new SqlCommand(sql);
            command.Parameters.AddRange(sqlParams);
            GenericClient.ExecuteNonQuery(command);

            // 2. Delete data from EventInstance table
            sql = string.Format(@"DELETE FROM Hermes.EventInstance
									WHERE orgCalendarScheduleId IN ({0})", orgCalendarSelector);
            command = new SqlCommand(sql);
            command.Parameters.AddRange(sqlParams);
            GenericClient.ExecuteNonQuery(command);

            // 3. Delete data from Event table
            sql = string.Format(@"DELETE FROM Hermes.Event
									WHERE orgCalendarScheduleId IN ({0})", orgCalendarSelector);
            command = new SqlCommand(sql);
            command.Parameters.AddRange(sqlParams);
            GenericClient.ExecuteNonQuery(command);

            // 4. Delete data from orgCalendarSchedule table
            sql = string.Format(@"DELETE FROM dbo.orgCalendarSchedule
									WHERE id IN ({0})", orgCalendarSelector);
            command = new SqlCommand(sql);
            command.Parameters.AddRange(sqlParams);
            GenericClient.ExecuteNonQuery(command);

        }
    }
}
