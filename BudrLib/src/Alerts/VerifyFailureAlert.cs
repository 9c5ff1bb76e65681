/*
 * Failure alert for the verify step that keeps FailureAlert's message, parameters and
 * backupFailed-based ShouldAlert check, but reports under the VerifyFailed alert id instead of
 * BackupStatus.
 */
using System.Data.SqlClient;
using Pridavex.SB.VSAInterop.Alert;
using Pridavex.SB.VSAInterop.DB;
using Pridavex.Utility.Globalization;

namespace BudrLib.Alerts
{
    public class VerifyFailureAlert : FailureAlert
    {
        public VerifyFailureAlert(string agentGuid, BackupType type, string mainDetails, string extraErrorDetails)
            : base(agentGuid, type, mainDetails, extraErrorDetails)
        {
        }

        protected override int AlertId
        {
            get
            {
                return (int)AlertId2.VerifyFailed;
            }
        }
    }
}
