/*
 * Registers the agent-procedure jobs that JobsHandler looks up by name; each entry reads its
 * inputs from the request, builds or finds a procedure through the interop library, and returns a
 * one-line text result. The creation jobs build a Script or a ready-made script class and call
 * CreateScript, which gives it an Id. Some of them then call ScheduleOn for an agent. The
 * scheduling, cancel, delete and prompt jobs take the procedure from scriptId through
 * ProcedureScriptId, and the classic scheduler jobs take their time from ProcedureTime. Classic
 * jobs target one agent, the admin's selected machines or the server, while the Hermes jobs pass a
 * schedule string through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web;
using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.Agent;
using Pridavex.SB.VSAInterop.AgentProcedure;
using Pridavex.SB.VSAInterop.AgentProcedure.Action;
using Pridavex.SB.VSAInterop.KServer;
using Pridavex.SB.VSAInterop.LiveConnectAPI;
using Pridavex.SB.VSAInterop.Scheduler;

namespace Example
{
    /// <summary>
    /// Agent procedures: define, schedule (classic and calendar), prompt values, delete.
    /// </summary>
    public partial class JobsHandler
    {
        /// <summary>
        /// Fills the shared job table by key, so a later registration under the same name replaces
        /// an earlier one.
        /// </summary>
        static partial void AddAgentProcedureJobs(Dictionary<string, Func<HttpContext, string>> jobs)
        {
            // name and, each step only when its value is given: prompt (with variable), message, getFile (with
            // saveAs), registryKey, registryValue, run (a Mac proc, with args), removeFile (a Mac proc), audit.
            jobs["procedureCreate"] = context =>
            {
                HttpRequest request = context.Request;
                Script script = new Script();
                script.Name = request["name"];
                // A step is added whenever its key is present, so an empty value still adds it.
                // Request values are looked up across query string, form, cookies and server
                // variables. Steps always go in the fixed order of these checks, whatever order
                // the request lists them in.
                if (request["prompt"] != null)
                {
                    // Without variable, the prompt is defined with a null variable name.
                    script.AddAction(new DefineVariableBase(DefineVariableBase.VariableTypeEnum.ScriptPrompt, request["prompt"], request["variable"]));
                }
                if (request["message"] != null)
                {
                    script.AddAction(new SendMessage(request["message"], SendMessage.MessageType.SendNow));
                }
                if (request["getFile"] != null)
                {
                    script.AddAction(new GetFile(request["getFile"], request["saveAs"], GetFile.SaveFlagType.OverwriteExistingFileWithoutAlert));
                }
                if (request["registryKey"] != null)
                {
                    script.AddAction(new DeleteRegistryKey(request["registryKey"]));
                }
                if (request["registryValue"] != null)
                {
                    script.AddAction(new DeleteRegistryValue(request["registryValue"]));
                }
                if (request["run"] != null)
                {
                    // args defaults to an empty string, so run=x alone runs x with no arguments.
                    script.AddAction(new RunProcCommand(request["run"], request["args"] ?? "", RunProcCommand.RunFlagType.RunOnce));
                }
                if (request["removeFile"] != null)
                {
                    script.AddAction(new RemoveProcFile(request["removeFile"]));
                }
                if (request["audit"] != null)
                {
                    script.AddAction(new CollectAuditInfo());
                }
                // The reply gives the Id read after CreateScript and how many steps were added;
                // for example, message=hi&audit=1 gives actions=2.
                script.CreateScript();
                return "scriptId=" + script.Id + " actions=" + script.Actions.Count;
            };
            jobs["procedureCleanKLCLogs"] = context =>
            {
                // The same agentGuid builds the clean-up script and names the agent it is
                // scheduled on.
                CleanKLCLogsScript script = new CleanKLCLogsScript(context.Request["agentGuid"]);
                script.CreateScript();
                script.ScheduleOn(context.Request["agentGuid"]);
                return "scriptId=" + script.Id + " name=" + script.Name;
            };
            // agentGuid, os (Windows or MacOSX): the procedure that starts a Live Connect session on the agent,
            // with the session, addresses and ports that P2PConnectionInformation gives for the agent.
            jobs["procedureStartKLC"] = context =>
            {
                HttpRequest request = context.Request;
                // Every session and network value comes from the connection information built for
                // this agent, so the request supplies only agentGuid and os.
                P2PConnectionInformation connection = new P2PConnectionInformation(request["agentGuid"]);
                StartKLCScript script = new StartKLCScript();
                script.AgentGuid = connection.AgentGuid;
                script.IPAddress = connection.AgentConnectionIP;
                // The numeric session id becomes text with the invariant culture, so its digits do
                // not depend on the server's locale.
                script.SessionId = connection.SessionId.ToString(CultureInfo.InvariantCulture);
                script.SessionKey = connection.SessionKey;
                script.PortRange = connection.PortRange;
                // Enum.Parse is case-sensitive here: os must match a member name exactly, an
                // absent os parses the name Unknown, and any other text throws.
                script.AgentOperatingSystem = (OperatingSystemType)Enum.Parse(typeof(OperatingSystemType), request["os"] ?? "Unknown");
                // Relay use is a server-wide setting from Params, not a request value.
                script.UseRelay = Params.P2PUseRelay;
                script.ServiceIPAddressList = connection.ServiceIPAddressList;
                script.AgentPort = connection.AgentPort;
                script.CreateScript();
                // Scheduled on the guid taken from the connection information rather than the raw
                // request value.
                script.ScheduleOn(script.AgentGuid);
                return "scriptId=" + script.Id + " name=" + script.Name + " actions=" + script.Actions.Count;
            };
            jobs["procedureSchedule"] = context =>
                "scriptAssignmentId=" + ClassicScheduler.ScheduleScript(ProcedureScriptId(context), context.Request["agentGuid"], ProcedureTime(context));
            jobs["procedureScheduleSelected"] = context =>
            {
                // The target machines are the logged-in admin's selection, as the machChecks job
                // sets it up, not a request value.
                ClassicScheduler.ScheduleScriptForAgentsInMachChecks(ProcedureScriptId(context), ProcedureTime(context), AdminInfo.GetLoggedInAdminInfo());
                return "scheduled on the selected machines";
            };
            jobs["procedureScheduleOnServer"] = context =>
            {
                ClassicScheduler.ScheduleScriptOnKServer(ProcedureScriptId(context), ProcedureTime(context));
                return "scheduled on the server";
            };
            // Without agentGuid the procedure's server run is rescheduled, otherwise that one
            // agent's; the reply is whatever the chosen scheduler call returns.
            jobs["procedureReschedule"] = context =>
                "rescheduled=" + (context.Request["agentGuid"] == null
                    ? ClassicScheduler.RescheduleScriptOnKServer(ProcedureScriptId(context), ProcedureTime(context))
                    : ClassicScheduler.RescheduleScript(ProcedureScriptId(context), context.Request["agentGuid"], ProcedureTime(context)));
            jobs["procedureCancel"] = context =>
            {
                ClassicScheduler.CancelScript(ProcedureScriptId(context), context.Request["agentGuid"]);
                return "cancelled";
            };
            jobs["procedureDelete"] = context =>
            {
                // name takes precedence, so when both name and scriptId are given, scriptId is
                // ignored.
                if (context.Request["name"] != null)
                {
                    ScriptUtilities.DeleteScriptByName(context.Request["name"]);
                }
                else
                {
                    ScriptUtilities.DeleteScriptById(ProcedureScriptId(context));
                }
                return "deleted";
            };
            // schedule: the scheduler JSON; without agentGuid, the admin's selected machines.
            jobs["hermesSchedule"] = context =>
            {
                // The schedule string is handed over as received; this code neither parses nor
                // checks it.
                if (context.Request["agentGuid"] == null)
                {
                    HermesScheduler.ScheduleScriptForAgentsInMachChecksTable(ProcedureScriptId(context), context.Request["schedule"]);
                }
                else
                {
                    HermesScheduler.ScheduleScript(ProcedureScriptId(context), context.Request["agentGuid"], context.Request["schedule"]);
                }
                return "scheduled";
            };
            jobs["hermesCancel"] = context =>
            {
                if (context.Request["agentGuid"] == null)
                {
                    HermesScheduler.CancelScriptForAgentsInMachChecksTable(ProcedureScriptId(context));
                }
                else
                {
                    HermesScheduler.CancelScript(ProcedureScriptId(context), context.Request["agentGuid"]);
                }
                return "cancelled";
            };
            // endPoint: "description|endpoint", or the description of one already stored for the agent.
            jobs["hermesEndPoint"] = context =>
            {
                string description;
                // The scheduler fills description through the out parameter, and the reply shows
                // it beside whether scheduling happened.
                bool scheduled = HermesScheduler.ScheduleHermesEndPoint(context.Request["endPoint"], context.Request["schedule"], context.Request["agentGuid"], out description);
                return "scheduled=" + scheduled + " description=" + description;
            };
            jobs["hermesEndPointCancel"] = context =>
            {
                HermesScheduler.CancelHermesEndPoint(context.Request["endPoint"], context.Request["agentGuid"]);
                return "cancelled";
            };
            // Each prompt variable's value comes from the request value of its name; saved under
            // scriptAssignmentId or orgCalendarScheduleId.
            jobs["promptVars"] = context =>
            {
                // A procedure without prompts yields null and stops here, so nothing is saved.
                ScriptPrompt prompt = ScriptPrompt.GetPromptForScript(ProcedureScriptId(context));
                if (prompt == null)
                {
                    return "no prompts";
                }
                // Every variable is overwritten, so one whose name is missing from the request
                // gets null.
                for (int i = 0; i < prompt.Variables.Count; i++)
                {
                    ScriptPrompt.Variable variable = prompt.Variables[i];
                    variable.Value = context.Request[variable.Name];
                    // Writing the variable back keeps the change when Variable is a value type,
                    // whose local copy would otherwise be discarded.
                    prompt.Variables[i] = variable;
                }
                // Both ids may be given, and then the same values are saved to both; with neither,
                // the values are set but never saved.
                if (context.Request["scriptAssignmentId"] != null)
                {
                    prompt.SaveToScriptPromptVars(long.Parse(context.Request["scriptAssignmentId"], CultureInfo.InvariantCulture));
                }
                if (context.Request["orgCalendarScheduleId"] != null)
                {
                    prompt.SaveToHermesEvent(long.Parse(context.Request["orgCalendarScheduleId"], CultureInfo.InvariantCulture));
                }
                // The count covers all variables, including ones left null.
                return "saved " + prompt.Variables.Count + " of " + prompt.ScriptName;
            };
        }

        private static long ProcedureScriptId(HttpContext context)
        {
            // long.Parse throws when scriptId is absent or not a whole number, so every job using
            // this fails on a bad id before reaching the scheduler.
            return long.Parse(context.Request["scriptId"], CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The request's time (e.g. 2030-01-02T03:04:05), or now.
        /// </summary>
        private static DateTime ProcedureTime(HttpContext context)
        {
            string time = context.Request["time"];
            // Parsed with the invariant culture so the accepted format does not follow the
            // server's locale; without time, the server's local current time is used.
            return time == null ? DateTime.Now : DateTime.Parse(time, CultureInfo.InvariantCulture);
        }
    }
}
