using System;
using System.Data.SqlClient;
using Pridavex.SB.VSAInterop.DB;

namespace Pridavex.SB.VSAInterop.Agent
{
    /// <summary>
    /// The operating system an agent reported, from userIpInfo.osType.
    /// </summary>
    public class AgentOsInfo
    {
        public AgentOsInfo(string agentGuid)
        {
            SqlCommand selectOsType = new SqlCommand("SELECT osType FROM userIpInfo WHERE agentGuid = @agentGuid");
            selectOsType.Parameters.Add(new SqlParameter("agentGuid", agentGuid));
            m_osType = Convert.ToString(GenericClient.ExecuteScalar(selectOsType));
        }

        /// <summary>
        /// True for Windows 95, 98 and ME agents.
        /// </summary>
        public bool IsWindows9x
        {
            get { return m_osType == "95" || m_osType == "98" || m_osType.ToLower() == "me"; }
        }

        private string m_osType;
    }
}
