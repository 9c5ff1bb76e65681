/*
 * Decides whether one agent gets a success alert and, if so, supplies its id and parameters. The
 * constructor stores the agent guid and backup type, which are the only state the overrides share.
 * ShouldAlert checks the agent's alertBackup rows, while AlertId and AlertParameters describe the
 * alert without touching the database.
 */
using System;
using System.Collections.Specialized;
using System.Data.SqlClient;
using Pridavex.SB.VSAInterop.Alert;
using Pridavex.SB.VSAInterop.DB;
using System.Globalization;

namespace BudrLib.Alerts
{
    /// <summary>
    /// Success alert for the IncrementalDifferentialSuccessfulAfterFailure alert type. It has an
    /// empty errMsg.
    /// </summary>
    public class BackupSuccessfulAlert : AlertBase
    {
        private string m_agentGuid;
        private BackupType m_type;

        public BackupSuccessfulAlert(string agentGuid, BackupType type)
        {
            m_agentGuid = agentGuid;
            m_type = type;
        }

        protected override bool ShouldAlert
        {
            get
            {
                // Sent only when the agent has a row with offsiteFailed = 1.
                string s = "SELECT COUNT(offsiteFailed) FROM alertBackup WHERE agentGuid = @agentGuid AND offsiteFailed = 1";

                // The guid is passed as a parameter rather than being concatenated into the SQL
                // text.
                SqlCommand cmd = new SqlCommand(s)
                {
                    Parameters = { new SqlParameter("agentGuid", m_agentGuid) }
                };
                // COUNT returns 0 rather than NULL when no row matches, so an agent with no
                // qualifying row gets no alert, and Convert.ToInt32 unboxes the scalar result.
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

        protected override StringDictionary AlertParameters
        {
            get
            {
                // backupType is "volume" only for FullVolume; every other type reports "folder".
                return new System.Collections.Specialized.StringDictionary() {
                    { "alertType",((int)BackupAlertType.IncrementalDifferentialSuccessfulAfterFailure).ToString(CultureInfo.InvariantCulture)},
                    { "agentGuid", m_agentGuid },
                    { "errMsg", string.Empty},
                    { "backupType", m_type == BackupType.Volume ? "volume" : "folder"}};
            }
        }
    }
}
