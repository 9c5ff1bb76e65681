/*
 * Finds out whether an agent is connected by reading its usage status from the agentState table
 * once, when the object is built. The constructor wraps any failure while loading in the nested
 * GetAgentOnlineFailed exception, so a finished object always holds a loaded status. Connected
 * counts both Online and Idle as connected, and the obsolete members go through it.
 */
using System;
using Pridavex.SB.VSAInterop.Agent;
using Pridavex.SB.VSAInterop.DB;
using Pridavex.SB.VSAInterop.KServer;
using System.Data.SqlClient;


namespace Pridavex.SB.VSAInterop.Agent
{
    public class AgentOnline
    {
        public class GetAgentOnlineFailed : System.ApplicationException
        {
            public GetAgentOnlineFailed(string agentGuid)
                : base("AgentGUID ='" + agentGuid + "'")
            { }
            public GetAgentOnlineFailed(string agentGuid, Exception nested)
                : base("AgentGUID = '" + agentGuid + "'", nested)
            { }
        }
        
        public AgentOnline(string agentGuid)
        {
            this.m_agentGuid = agentGuid;
            try
            {
                this.LoadAgentState();
            }
            catch (Exception e)
            {
                throw new GetAgentOnlineFailed(agentGuid, e);
            }
        }
        public AgentUsageStatus UsageStatus { get { return (this.m_usageStatus); } }
        /// <summary>
        /// A status other than these two counts as not connected.
        /// </summary>
        public bool Connected { get { return (this.UsageStatus == AgentUsageStatus.Online || this.UsageStatus == AgentUsageStatus.Idle); } }

        [Obsolete("Use the Connected property if you want Online or Idle, or the UsageStatus property if you care about the difference")]
        public bool online { get { return (this.Connected);  } }
        [Obsolete("Create an AgentOnline object and use the Connected property if you want Online or Idle, or the UsageStatus property if you care about the difference")]
        public static bool GetAgentOnline(string agentGuid)
        {
            // Each call builds a new object and so runs a new query.
            return new AgentOnline(agentGuid).Connected;
        }
        private void LoadAgentState()
        {
            // Allow tasks to use admin guid
            if (m_agentGuid == KServerGuid.Value)
            {
                // The server's own guid, which tasks use in place of an agent, is reported as
                // Online without querying agentState.
                this.m_usageStatus = AgentUsageStatus.Online;
                return;
            }

            String sqlSelectState = @"	SELECT ISNULL(online, 0) AS online
						FROM agentState 
						WHERE agentGuid = @agentGuid";

            SqlCommand selectState = new SqlCommand(sqlSelectState);
            selectState.Parameters.Add(new SqlParameter("agentGuid", m_agentGuid));
            // The stored integer is cast directly to AgentUsageStatus. A value with no matching
            // member is kept as a plain number and fails both Connected checks.
            this.m_usageStatus = (AgentUsageStatus)Convert.ToInt32(GenericClient.ExecuteScalar(selectState));
        }

        private string m_agentGuid;
        private AgentUsageStatus m_usageStatus;
    }
}
