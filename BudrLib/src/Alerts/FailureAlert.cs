/*
 * Base for backup and verify failure alerts. The constructor builds the error message once, and
 * AlertParameters exposes it together with the agent and the backup type, while ShouldAlert
 * queries the alertBackup table to decide whether the alert applies. The subclasses shown here
 * override only AlertId.
 */
using System;
using System.Collections.Specialized;
using System.Data.SqlClient;
using Pridavex.SB.VSAInterop.Alert;
using Pridavex.SB.VSAInterop.DB;
using Pridavex.Utility.Globalization;
using System.Globalization;

namespace BudrLib.Alerts
{
    public abstract class FailureAlert : AlertBase
    {
        private static readonly string c_failedMessage;

        static FailureAlert()
        {
            c_failedMessage = Xlate.Translate("Backup failed");
        }

        private string m_agentGuid;
        private BackupType m_type;
        private string m_errorMessage;

        public FailureAlert(string agentGuid, BackupType type, string mainDetails, string extraErrorDetails)
        {
            m_agentGuid = agentGuid;
            m_type = type;
            // extraErrorDetails must not be null, because its Length is read. With details "D" and
            // extra "E", the message is the failed text followed by " - D - E"; an empty extra
            // leaves off the last part.
            m_errorMessage = c_failedMessage + " - " + mainDetails;

            if (extraErrorDetails.Length > 0)
                m_errorMessage = m_errorMessage + " - " + extraErrorDetails;
        }

        protected override bool ShouldAlert
        {
            get
            {
                // True when any alertBackup row for this agent has backupFailed set to 1; the
                // query runs on each read of the property.
                string s = "SELECT COUNT(backupFailed) FROM alertBackup WHERE agentGuid = @agentGuid AND backupFailed = 1";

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
                    { "alertType", ((int)BackupAlertType.BackupFailed).ToString(CultureInfo.InvariantCulture)},
                    { "agentGuid", m_agentGuid },
                    { "errMsg", m_errorMessage },
                    { "backupType", m_type == BackupType.Volume ? "volume" : "folder"}};
            }
        }
    }
}
