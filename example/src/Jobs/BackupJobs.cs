/*
 * Turns an agent's backup or verify log into a Succeeded or Failed line with the log details. It
 * also reports in one line an agent's backup licensing, whether it is an offsite or local server,
 * and its latest backup password.
 */
using System;
using System.Collections.Generic;
using System.Web;
using BudrLib;

namespace Example
{
    /// <summary>
    /// The jobs the server runs when an agent's backup-done or verify-done procedure completes:
    /// ?job=backupDone&amp;agentGuid=... and ?job=verifyDone&amp;agentGuid=...; and an agent's backup facts: ?job=backupFacts&amp;agentGuid=...
    /// </summary>
    public partial class JobsHandler
    {
        static partial void AddBackupJobs(Dictionary<string, Func<HttpContext, string>> jobs)
        {
            jobs["backupDone"] = context => JobResult(BackupJob.CreateFromBackupLog(context.Request["agentGuid"]));
            jobs["verifyDone"] = context => JobResult(VerifyJob.CreateFromVerifyLog(context.Request["agentGuid"]));
            jobs["backupFacts"] = context =>
            {
                string agentGuid = context.Request["agentGuid"];
                return "licensed=" + BackupUtilities.IsBackupLicensedForThisMachine(agentGuid) + " offsiteServer=" + BackupUtilities.IsOffsiteServer(agentGuid)
                    + " localServer=" + BackupUtilities.IsLocalServer(agentGuid) + " password=" + BackupUtilities.GetLatestBackupPassword(agentGuid);
            };
        }

        private static string JobResult(AcronisJob job)
        {
            // Shared by both log jobs: the prefix comes from the job's Succeeded flag and is
            // followed by its log details, e.g. "Failed: " then the details.
            return (job.Succeeded ? "Succeeded: " : "Failed: ") + job.LogDetails;
        }
    }
}
