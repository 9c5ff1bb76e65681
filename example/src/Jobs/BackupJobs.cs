using System;
using System.Collections.Generic;
using System.Web;
using BudrLib;

namespace Example
{
    /// <summary>
    /// The jobs the server runs when an agent's backup-done or verify-done procedure completes:
    /// ?job=backupDone&amp;agentGuid=... and ?job=verifyDone&amp;agentGuid=...
    /// </summary>
    public partial class JobsHandler
    {
        static partial void AddBackupJobs(Dictionary<string, Func<HttpContext, string>> jobs)
        {
            jobs["backupDone"] = context => JobResult(BackupJob.CreateFromBackupLog(context.Request["agentGuid"]));
            jobs["verifyDone"] = context => JobResult(VerifyJob.CreateFromVerifyLog(context.Request["agentGuid"]));
        }

        private static string JobResult(AcronisJob job)
        {
            return (job.Succeeded ? "Succeeded: " : "Failed: ") + job.LogDetails;
        }
    }
}
