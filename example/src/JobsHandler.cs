/*
 * Runs named jobs over HTTP and answers each one as one line of plain text. A static table built
 * once maps case-insensitive job names to functions of the request context. The table holds the
 * built-in session job plus whatever each area's partial Add method registers. ProcessRequest
 * looks up the job query or form value and writes the result. An unknown name gives a 404 listing
 * every registered name, and a failing job gives a 500 with the exception type and its nested
 * messages.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Pridavex.SB.VSAInterop;

namespace Example
{
    /// <summary>
    /// Calls the library jobs that the hosting server itself would call: Jobs.ashx?job=NAME and the job's
    /// values in the request. Each job answers one line of text. Each area registers its jobs in its own
    /// file under src/Jobs.
    /// </summary>
    public partial class JobsHandler : IHttpHandler
    {
        /// <summary>
        /// A partial method with no implementing declaration is removed by the compiler together
        /// with its calls, so an area that supplies no implementation adds no jobs.
        /// </summary>
        static partial void AddAgentProcedureJobs(Dictionary<string, Func<HttpContext, string>> jobs);
        static partial void AddBackupJobs(Dictionary<string, Func<HttpContext, string>> jobs);
        static partial void AddOffsiteJobs(Dictionary<string, Func<HttpContext, string>> jobs);
        static partial void AddMachineListJobs(Dictionary<string, Func<HttpContext, string>> jobs);
        static partial void AddAgentJobs(Dictionary<string, Func<HttpContext, string>> jobs);
        static partial void AddLogAlertJobs(Dictionary<string, Func<HttpContext, string>> jobs);
        static partial void AddLiveConnectJobs(Dictionary<string, Func<HttpContext, string>> jobs);

        private static readonly Dictionary<string, Func<HttpContext, string>> s_jobs = CreateJobs();

        private static Dictionary<string, Func<HttpContext, string>> CreateJobs()
        {
            // OrdinalIgnoreCase lets job=Session and job=session reach the same entry, and a name
            // assigned through the indexer twice keeps the later function.
            Dictionary<string, Func<HttpContext, string>> jobs = new Dictionary<string, Func<HttpContext, string>>(StringComparer.OrdinalIgnoreCase);
            jobs["session"] = context => "sessionId=" + VSASession.GetSessionId() + " msUntilExpiry=" + VSASession.GetMilliSecondUntilSessionExpires();
            AddAgentProcedureJobs(jobs);
            AddBackupJobs(jobs);
            AddOffsiteJobs(jobs);
            AddMachineListJobs(jobs);
            AddAgentJobs(jobs);
            AddLogAlertJobs(jobs);
            AddLiveConnectJobs(jobs);
            return jobs;
        }

        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/plain";
            Func<HttpContext, string> job;
            // A missing job value is looked up as the empty string, because TryGetValue throws on
            // a null key.
            if (!s_jobs.TryGetValue(context.Request["job"] ?? "", out job))
            {
                context.Response.StatusCode = 404;
                context.Response.Write("Unknown job. Jobs: " + String.Join(", ", s_jobs.Keys) + "\n");
                return;
            }
            try
            {
                context.Response.Write(job(context) + "\n");
            }
            catch (Exception ex) when (!(ex is System.Threading.ThreadAbortException))
            {
                // ThreadAbortException, which Response.End raises, is left to propagate; any other
                // exception ends as a 500.
                context.Response.StatusCode = 500;
                context.Response.Write(ex.GetType().Name + ": " + Pridavex.SB.ServerInclude.KException.GetNestedMessages(ex));
            }
        }

        public bool IsReusable
        {
            // Reuse across requests is possible because the handler keeps no instance state and
            // the static table is only read after the initializer fills it.
            get { return true; }
        }
    }
}
