using System;
using System.Data.SqlClient;
using Pridavex.SB.VSAInterop.DB;
using Pridavex.Utility.Globalization;

namespace Pridavex.SB.VSAInterop.Agent
{
    /// <summary>
    /// The display name of an agent, from vAgentLabel.
    /// </summary>
    public class AgentName
    {
        public AgentName(string agentGuid)
        {
            m_agentGuid = agentGuid;

            SqlCommand selectName = new SqlCommand("SELECT displayName FROM vAgentLabel WHERE agentGuid = @agentGuid");
            selectName.Parameters.Add(new SqlParameter("agentGuid", agentGuid));
            object displayName = GenericClient.ExecuteScalar(selectName);
            m_displayName = (displayName == null || displayName == DBNull.Value) ? null : Convert.ToString(displayName);
        }

        /// <summary>
        /// The display name, or an empty string for an unknown agent.
        /// </summary>
        public string DisplayName
        {
            get { return m_displayName ?? String.Empty; }
        }

        /// <summary>
        /// The display name, or a translated "Unknown Agent GUID" text for an unknown agent.
        /// </summary>
        public string DisplayNameWithDefault
        {
            get { return m_displayName ?? Xlate.Format("Unknown Agent GUID: {0}", m_agentGuid); }
        }

        private string m_agentGuid;
        private string m_displayName;
    }
}
