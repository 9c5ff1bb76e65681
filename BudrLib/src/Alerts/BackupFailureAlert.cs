/*
 * Failure alert for a backup run that takes its message, filter and parameters from FailureAlert
 * and reports under the BackupStatus alert id.
 */
using Pridavex.SB.VSAInterop.Alert;

namespace BudrLib.Alerts
{
    public class BackupFailureAlert : FailureAlert
    {
        public BackupFailureAlert(string agentGuid, BackupType type, string mainDetails, string extraErrorDetails)
            : base(agentGuid, type, mainDetails, extraErrorDetails)
        {
        }

        protected override int AlertId
        {
            get
            {
                return (int)AlertId2.BackupStatus;
            }
        }
    }
}
