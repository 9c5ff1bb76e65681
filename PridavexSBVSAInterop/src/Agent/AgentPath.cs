using System;
using System.Data.SqlClient;
using System.IO;
using Pridavex.SB.VSAInterop.DB;

namespace Pridavex.SB.VSAInterop.Agent
{
    /// <summary>
    /// The server-side folders of an agent, under serverInfo.userProfiles.
    /// </summary>
    public class AgentPath
    {
        public AgentPath(string agentGuid)
        {
            string profileRootFolder = @"c:\pridavex\UserProfiles"; //default folder

            object userProfiles = GenericClient.ExecuteScalar(new SqlCommand(
                "SELECT userProfiles FROM serverInfo WHERE serverName IN (SELECT serverName FROM siteParams)"));
            if (userProfiles != null)
            {
                profileRootFolder = (string)userProfiles;
            }
            m_userProfilePath = Path.Combine(profileRootFolder, agentGuid);
        }

        /// <summary>
        /// The agent's Audit folder, where the files it uploads are kept.
        /// </summary>
        public string UserProfileAuditPath
        {
            get { return Path.Combine(m_userProfilePath, "Audit"); }
        }

        private string m_userProfilePath;
    }
}
