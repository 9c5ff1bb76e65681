/*
 * Registers jobs that write log entries, save and post alerts, store temporary data, query the
 * classic ASP page, and exercise the atomic serializer and ThreadSafeOperation. The alert jobs
 * turn repeated param values into name/value pairs through AlertParams. Saving wraps those pairs
 * in ExampleAlert. Posting hands them to Alert together with a factory that builds
 * ExampleAlertResponse from the same request. SessionCookie supplies the sessionId cookie to the
 * jobs that need the caller's session, and each job returns a short line describing what it did.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Threading;
using System.Web;
using Pridavex.AlertMgmt;
using Pridavex.SB.ServerInclude;
using Pridavex.SB.VSAInterop.Alert;
using Pridavex.SB.VSAInterop.Browser;
using Pridavex.SB.VSAInterop.DBData;
using Pridavex.SB.VSAInterop.Log;
using Pridavex.SB.VSAInterop.Synchronization;

namespace Example
{
    /// <summary>
    /// Logs, alerts, temp data, the classic ASP page and the synchronisation helpers. Alert parameters come as
    /// repeated param=name:value values.
    /// </summary>
    public partial class JobsHandler
    {
        /// <summary>
        /// An alert whose id and parameters come from the caller and whose ShouldAlert is always
        /// true.
        /// </summary>
        private class ExampleAlert : Pridavex.SB.ServerInclude.AlertBase
        {
            private readonly int m_alertId;
            private readonly StringDictionary m_parameters;

            public ExampleAlert(int alertId, StringDictionary parameters)
            {
                m_alertId = alertId;
                m_parameters = parameters;
            }

            protected override int AlertId { get { return m_alertId; } }
            protected override StringDictionary AlertParameters { get { return m_parameters; } }
            protected override bool ShouldAlert { get { return true; } }
        }

        /// <summary>
        /// What the host's alert registration would say: from the request's alarm, ticket, email and scriptId values.
        /// </summary>
        private class ExampleAlertResponse : AlertResponse
        {
            private readonly HttpRequest m_request;

            public ExampleAlertResponse(HttpRequest request, int alertRegistrationId, string agentGuid)
                : base(alertRegistrationId, agentGuid)
            {
                m_request = request;
            }

            public override void Load()
            {
                // Only the exact value 1 turns alarm or ticket on, while email and scriptId switch
                // their actions on whenever they are non-empty.
                CreateAlarm = m_request["alarm"] == "1";
                CreateTicket = m_request["ticket"] == "1";
                CreateEmail = !String.IsNullOrEmpty(m_request["email"]);
                EmailToList = m_request["email"];
                RunScript = !String.IsNullOrEmpty(m_request["scriptId"]);
                // An absent scriptId converts as 0, matching RunScript being false; a non-numeric
                // one throws FormatException.
                RunScriptId = Convert.ToInt32(m_request["scriptId"] ?? "0");
                RunScriptOnAgentGuid = m_request["agentGuid"];
            }
        }

        private static List<string> AlertParams(HttpRequest request)
        {
            List<string> namesAndValues = new List<string>();
            // Only the query string is read, not form fields; with no param values GetValues
            // returns null, the empty array stands in, and the loop is skipped.
            foreach (string param in request.QueryString.GetValues("param") ?? new string[0])
            {
                // Splits at the first colon, so a:b:c gives name a and value b:c; a value with no
                // colon throws, since IndexOf returns -1.
                int colon = param.IndexOf(':');
                namesAndValues.Add(param.Substring(0, colon));
                namesAndValues.Add(param.Substring(colon + 1));
            }
            // Names and values alternate, with index 0 a name, 1 its value, and so on; both
            // callers rely on this pairing.
            return namesAndValues;
        }

        private static string SessionCookie(HttpRequest request)
        {
            HttpCookie cookie = request.Cookies["sessionId"];
            // Null when the request carries no sessionId cookie.
            return cookie == null ? null : cookie.Value;
        }

        private static string SaveAlert(HttpRequest request)
        {
            StringDictionary parameters = new StringDictionary();
            List<string> namesAndValues = AlertParams(request);
            // Steps by two to read each name with its value. StringDictionary keys are
            // case-insensitive, so a repeated name in any case keeps only the last value.
            for (int i = 0; i < namesAndValues.Count; i += 2)
                parameters[namesAndValues[i]] = namesAndValues[i + 1];
            // A missing alertId converts to 0.
            new ExampleAlert(Convert.ToInt32(request["alertId"]), parameters).Save();
            return "alert " + request["alertId"] + " saved with " + parameters.Count + " parameters";
        }

        private static string PostAlert(HttpRequest request)
        {
            // An empty agentGuid is treated the same as an absent one.
            string agentGuid = String.IsNullOrEmpty(request["agentGuid"]) ? null : request["agentGuid"];
            // The status is set only when both an agent and a status are given; the status must
            // name an AlertStatus member exactly, or Enum.Parse throws.
            if (agentGuid != null && request["alertStatus"] != null)
                AlertUtil.SetAlertStatus(agentGuid, (AlertStatus)Enum.Parse(typeof(AlertStatus), request["alertStatus"]));
            // Alert receives a factory rather than a finished response, so each response it
            // creates is built from this request with the id and guid that Alert supplies.
            Alert alert = new Alert(Convert.ToInt32(request["alertId"]), agentGuid,
                (id, guid) => new ExampleAlertResponse(request, id, guid), AlertParams(request).ToArray());
            AlertRequestResponse response = alert.Post();
            // Replies with the first two entries of the post's response, separated by a space.
            return response[0] + " " + response[1];
        }

        private static string SerializeAtomically(HttpContext context)
        {
            // Path.GetFileName drops any directory part of name, so the file lands directly in
            // App_Data; for example, name=../x becomes App_Data/x.json.
            string path = context.Server.MapPath("~/App_Data/" + Path.GetFileName(context.Request["name"]) + ".json");
            Dictionary<string, string> values = new Dictionary<string, string>();
            // Every query-string key becomes a JSON entry, including job and name themselves; a
            // repeated key keeps the comma-joined values the query string gives.
            foreach (string key in context.Request.QueryString.AllKeys)
                values[key] = context.Request.QueryString[key];
            // Creates App_Data when it does not exist yet, since the serializer writes into that
            // folder.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            AtomicSerializer.SerializeToJson(path, values);
            // Besides the written JSON, reports whether a .temp or .original file is left beside
            // it after the write.
            return File.ReadAllText(path) + " leftovers: " + (File.Exists(path + ".temp") || File.Exists(path + ".original"));
        }

        private static string RunOneAtATime(int count)
        {
            // Starts count threads that each run the same delegate through
            // ThreadSafeOperation.Run, then waits for all of them.
            int running = 0, mostAtOnce = 0, ran = 0;
            List<Thread> threads = new List<Thread>();
            for (int i = 0; i < count; i++)
            {
                Thread thread = new Thread(() => ThreadSafeOperation.Run(delegate
                {
                    // running counts the delegates inside at the same moment, and mostAtOnce keeps
                    // the highest count seen; the 10 ms sleep widens the window in which overlap
                    // could show.
                    mostAtOnce = Math.Max(mostAtOnce, Interlocked.Increment(ref running));
                    Thread.Sleep(10);
                    ran++;
                    Interlocked.Decrement(ref running);
                }));
                thread.Start();
                threads.Add(thread);
            }
            // Joining every thread settles the counts before they are reported.
            threads.ForEach(thread => thread.Join());
            return "ran " + ran + " operations, at most " + mostAtOnce + " at once";
        }

        static partial void AddLogAlertJobs(Dictionary<string, Func<HttpContext, string>> jobs)
        {
            jobs["adminLog"] = context =>
            {
                AdminLog.AddEntry(context.Request["admin"], context.Request["entry"]);
                return "adminLog: " + context.Request["admin"] + ": " + context.Request["entry"];
            };
            jobs["configLog"] = context =>
            {
                ConfigLog.AddEntry(context.Request["agentGuid"], context.Request["entry"]);
                return "configLog: " + context.Request["agentGuid"] + ": " + context.Request["entry"];
            };
            jobs["scriptLog"] = context =>
            {
                // A missing scriptId converts to 0, and the session comes from the sessionId
                // cookie, which is null without one.
                new ScriptLog().AddEntry(context.Request["agentGuid"], Convert.ToInt64(context.Request["scriptId"]),
                    SessionCookie(context.Request), context.Request["entry"]);
                return "scriptlog: " + context.Request["agentGuid"] + " script " + context.Request["scriptId"] + ": " + context.Request["entry"];
            };
            jobs["logAdminActivity"] = context =>
            {
                // Looks up the admin by the sessionId cookie, and the reply uses that admin's
                // name.
                AdminInfo admin = DatabaseUtilities.GetLoggedInAdminInfo(SessionCookie(context.Request));
                DatabaseUtilities.LogAdminActivity(context.Request["entry"], admin);
                return "adminLog: " + admin.Name + ": " + context.Request["entry"];
            };
            jobs["agentLog"] = context =>
            {
                new AgentLog().AddEntry(context.Request["agentGuid"], context.Request["entry"]);
                return "errorLog: " + context.Request["agentGuid"] + ": " + context.Request["entry"];
            };
            jobs["alertSave"] = context => SaveAlert(context.Request);
            jobs["alertPost"] = context => PostAlert(context.Request);
            jobs["tempData"] = context =>
            {
                // Expires the given number of days after now, one day by default.
                TempData.InsertTempData(context.Request["name"], context.Request["value"], DateTime.Now.AddDays(Convert.ToInt32(context.Request["days"] ?? "1")));
                return "tempData: " + context.Request["name"] + " inserted";
            };
            jobs["tempDataSet"] = context =>
            {
                string name = context.Request["name"];
                // The returned flag tells a new row from an updated one; the reply then reads back
                // the row count and the length of the first stored value.
                bool inserted = DatabaseUtilities.InsertOrUpdateTempData(name, context.Request["value"], TimeSpan.FromDays(Convert.ToInt32(context.Request["days"] ?? "1")));
                List<string> values = DatabaseUtilities.GetTempData(name);
                return "tempData: " + name + (inserted ? " inserted" : " updated") + ", " + DatabaseUtilities.CountTempData(name)
                    + " row(s), value of " + values[0].Length + " characters";
            };
            jobs["aspUserListWhere"] = context =>
                "userListWhere: " + ASPInterop.GetUserListWhereFromASP(context.Request["path"] ?? "/tmpscu/userListWhere.ashx");
            jobs["atomicJson"] = SerializeAtomically;
            // Runs four threads unless count is given.
            jobs["threadSafe"] = context => RunOneAtATime(Convert.ToInt32(context.Request["count"] ?? "4"));
        }
    }
}
