/*
 * Builds a backup-status alert with the IncrementalDifferentialSuccessfulWithFullAfter alert type,
 * the agent, the backup type and an empty errMsg. ShouldAlert decides from the database on each
 * read, and AlertParameters maps any type other than Volume to "folder".
 */
using System;
using System.Collections.Specialized;
using System.Data.SqlClient;
using Pridavex.SB.VSAInterop.Alert;
using Pridavex.SB.VSAInterop.DB;
using System.Globalization;

namespace BudrLib.Alerts
{
    public class FullBackupSuccessfulAlert : AlertBase
    {
        private string m_agentGuid;
        private BackupType m_type;

        public FullBackupSuccessfulAlert(string agentGuid, BackupType type)
        {
            m_agentGuid = agentGuid;
            m_type = type;
        }

        protected override bool ShouldAlert
        {
            get
            {
                // True when any alertBackup row for this agent has offsiteSuspend set to 1;
                // backupFailed is not checked here.
                string s = "SELECT COUNT(offsiteSuspend) FROM alertBackup WHERE agentGuid = @agentGuid AND offsiteSuspend = 1";

                SqlCommand cmd = new SqlCommand(s)
                {
                    Parameters = { new SqlParameter("agentGuid", m_agentGuid) }
                };
                int count = Convert.ToInt32(GenericClient.ExecuteScalar(cmd));
                return count > 0;
            }
        }

        protected override int AlertId
        {
            get
            {
                return (int)AlertId2.BackupStatus;
            }
        }

        protected override System.Collections.Specialized.StringDictionary AlertParameters
        {
            get
            {
                return new System.Collections.Specialized.StringDictionary() {
                    {"alertType", ((int)BackupAlertType.IncrementalDifferentialSuccessfulWithFullAfter).ToString(CultureInfo.InvariantCulture)},
                    {"agentGuid", m_agentGuid},
                    {"errMsg", string.Empty},
                    {"backupType", m_type == BackupType.Volume ? "volume" : "folder"}

                };
            }
        }
    }
}
