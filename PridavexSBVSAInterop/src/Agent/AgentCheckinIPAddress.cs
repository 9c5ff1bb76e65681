/*
 * Looks up one agent's agentState row and keeps its check-in address and its primary and secondary
 * server addresses for reading through the properties. The constructor does all the work, and
 * every failure, including a missing row, reaches the caller as GetAgentIPAddressFailed.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Pridavex.SB.VSAInterop.DB;

namespace Pridavex.SB.VSAInterop.Agent
{
    /// <summary>
    /// The server addresses an agent checks in to: the one it last used and its primary and
    /// secondary, from agentState.
    /// </summary>
    public class AgentCheckinIPAddress
    {
        public AgentCheckinIPAddress(string agentGuid)
        {
            try
            {
                SqlCommand selectCheckin = new SqlCommand(@"SELECT checkinIpAddress, primaryKServer, secondaryKServer
												FROM agentState
												WHERE agentGuid = @agentGuid");
                selectCheckin.Parameters.Add(new SqlParameter("agentGuid", agentGuid));
                // When several rows match, only the first is read.
                DataTable checkin = GenericClient.ExecuteDataTable(selectCheckin);
                if (checkin.Rows.Count > 0)
                {
                    DataRow checkinRow = checkin.Rows[0];
                    m_ipAddress = Convert.ToString(checkinRow["checkinIpAddress"]);
                    m_primaryKServerCheckInIPAddress = Convert.ToString(checkinRow["primaryKServer"]);
                    m_secondaryKServerCheckInIPAddress = Convert.ToString(checkinRow["secondaryKServer"]);
                }
                // Covers both a missing row and a row whose checkinIpAddress is null or empty,
                // since Convert.ToString turns DBNull into an empty string. Empty primary or
                // secondary values are still accepted.
                if (String.IsNullOrEmpty(m_ipAddress))
                    throw new GetAgentIPAddressFailed(agentGuid);
            }
            catch (GetAgentIPAddressFailed)
            {
                // Rethrown unchanged so the general catch below does not wrap it a second time.
                throw;
            }
            catch (Exception e)
            {
                // Any other failure, such as one from the query, is passed on with the agent guid
                // and the original exception.
                throw new GetAgentIPAddressFailed(agentGuid, e);
            }
        }

        public string IPAddress { get { return m_ipAddress; } }
        public string PrimaryKServerCheckInIPAddress { get { return m_primaryKServerCheckInIPAddress; } }
        public string SecondaryKServerCheckInIPAddress { get { return m_secondaryKServerCheckInIPAddress; } }

        private string m_ipAddress;
        private string m_primaryKServerCheckInIPAddress;
        private string m_secondaryKServerCheckInIPAddress;
    }
}
