using System;
using System.Data.SqlClient;
using Pridavex.SB.VSAInterop.DB;

namespace Pridavex.SB.VSAInterop.Agent
{
    /// <summary>
    /// The user name of the credential set for an agent.
    /// </summary>
    public class AgentCredentialUser
    {
        public AgentCredentialUser(string agentGuid)
        {
            SqlCommand selectUser = new SqlCommand("SELECT userName FROM credential WHERE agentGuid = @agentGuid");
            selectUser.Parameters.Add(new SqlParameter("agentGuid", agentGuid));
            object userName = GenericClient.ExecuteScalar(selectUser);
            m_credentialUserName = userName == null ? "System Account" : Convert.ToString(userName);
        }

        /// <summary>
        /// The credential's user name, or "System Account" when the agent has no credential.
        /// </summary>
        public string CredentialUserName
        {
            get { return m_credentialUserName; }
        }

        private string m_credentialUserName;
    }
}
