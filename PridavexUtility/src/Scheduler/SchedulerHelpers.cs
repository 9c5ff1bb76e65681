using System;
using System.Data;
using System.Data.SqlClient;
using System.Xml;
using Pridavex.SB.VSAInterop.DB;

namespace Pridavex.Utility.Scheduler
{
    /// <summary>
    /// Writes schedules into the server's calendar: one orgCalendarSchedule row (the agent, the
    /// procedure if any, the description, the admin and the scheduler JSON) and its Hermes.Event
    /// row (the end point and its data). The methods return a status text.
    /// </summary>
    public class SchedulerHelpers
    {
        /// <summary>
        /// The end point of a scheduled agent procedure.
        /// </summary>
        public const string AgentProcedureEndPoint = "AgentProcedure";

        /// <summary>
        /// Schedules an end point on an agent. Returns null once it is written.
        /// </summary>
        public string scheduleTaskOnAgent(string schedData, string agentGuid, int adminId, int sessionId, string description, string endPoint, string endPointData)
        {
            AddSchedule(schedData, agentGuid, null, description, adminId, endPoint, endPointData);
            return null;
        }

        /// <summary>
        /// Schedules a procedure on an agent. The event data holds the procedure, the agent and
        /// an empty scriptPromptVars element for the prompt values.
        /// </summary>
        public string createScheduleForAgent(string schedData, long scriptId, string title, string agentGuid, int adminId, int sessionId)
        {
            if (String.IsNullOrEmpty(title))
            {
                return NoProcedureStatus(scriptId);
            }

            XmlDocument data = new XmlDocument();
            XmlElement root = data.CreateElement("agentProcedure");
            data.AppendChild(root);
            root.AppendChild(data.CreateElement("scriptId")).InnerText = scriptId.ToString();
            root.AppendChild(data.CreateElement("agentGuid")).InnerText = agentGuid;
            root.AppendChild(data.CreateElement("scriptPromptVars"));

            AddSchedule(schedData, agentGuid, scriptId, title, adminId, AgentProcedureEndPoint, data.OuterXml);
            return "Success";
        }

        /// <summary>
        /// Schedules a procedure on every agent the admin has selected in machChecks.
        /// </summary>
        public string createScheduleForAgentsInMachChecksTable(string schedData, long scriptId, string title, int adminId, int sessionId)
        {
            if (String.IsNullOrEmpty(title))
            {
                return NoProcedureStatus(scriptId);
            }

            SqlCommand cmd = new SqlCommand("SELECT agentGuid FROM machChecks WHERE sessionAdminId = @adminId");
            cmd.Parameters.Add(new SqlParameter("adminId", adminId));
            foreach (DataRow row in GenericClient.ExecuteDataTable(cmd).Rows)
            {
                createScheduleForAgent(schedData, scriptId, title, Convert.ToString(row["agentGuid"]), adminId, sessionId);
            }
            return "Success";
        }

        private static string NoProcedureStatus(long scriptId)
        {
            return "Failed: there is no agent procedure with id " + scriptId;
        }

        private static void AddSchedule(string schedData, string agentGuid, long? scriptId, string description, int adminId, string endPoint, string endPointData)
        {
            SqlCommand schedule = new SqlCommand(
                @"INSERT INTO orgCalendarSchedule (agentGuid, scriptId, rowDesc, adminId, scheduleData)
                    VALUES (@agentGuid, @scriptId, @rowDesc, @adminId, @scheduleData);
                  SELECT SCOPE_IDENTITY()");
            schedule.Parameters.Add(new SqlParameter("agentGuid", agentGuid));
            schedule.Parameters.Add(new SqlParameter("scriptId", (object)scriptId ?? DBNull.Value));
            schedule.Parameters.Add(new SqlParameter("rowDesc", description));
            schedule.Parameters.Add(new SqlParameter("adminId", adminId));
            schedule.Parameters.Add(new SqlParameter("scheduleData", (object)schedData ?? DBNull.Value));
            long scheduleId = Convert.ToInt64(GenericClient.ExecuteScalar(schedule));

            SqlCommand hermesEvent = new SqlCommand(
                @"INSERT INTO Hermes.Event (orgCalendarScheduleId, EventEndPoint, Data)
                    VALUES (@orgCalendarScheduleId, @eventEndPoint, @data)");
            hermesEvent.Parameters.Add(new SqlParameter("orgCalendarScheduleId", scheduleId));
            hermesEvent.Parameters.Add(new SqlParameter("eventEndPoint", endPoint));
            hermesEvent.Parameters.Add(new SqlParameter("data", endPointData));
            GenericClient.ExecuteNonQuery(hermesEvent);
        }
    }
}
