using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web;
using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.Agent;
using Pridavex.SB.VSAInterop.AgentProcedure;
using Pridavex.SB.VSAInterop.AgentProcedure.Action;
using Pridavex.SB.VSAInterop.LiveConnectAPI;
using Pridavex.SB.VSAInterop.Scheduler;

namespace Example
{
    /// <summary>
    /// Agent procedures: define, schedule (classic and calendar), prompt values, delete.
    /// </summary>
    public partial class JobsHandler
    {
        static partial void AddAgentProcedureJobs(Dictionary<string, Func<HttpContext, string>> jobs)
        {
            // name, command, file, prompt, variable: a procedure that asks for a value, logs on, runs a
            // shell command, writes a file and runs it.
            jobs["procedureCreate"] = context =>
            {
                HttpRequest request = context.Request;
                Script script = new Script();
                script.Name = request["name"];
                script.AddAction(new DefineVariableBase(DefineVariableBase.VariableTypeEnum.ScriptPrompt, request["prompt"], request["variable"]));
                script.AddAction(new UseCredentials(), true);
                script.AddAction(new ExecuteShellCommand(request["command"], RunAs.User), true);
                script.AddAction(new WriteFile(request["file"], "#agentTempDir#\\" + request["file"]));
                script.AddAction(new ExecuteFile("#agentTempDir#\\" + request["file"], "", RunAs.System, Continue.WithoutWaiting));
                script.CreateScript();
                return "scriptId=" + script.Id + " actions=" + script.Actions.Count;
            };
            jobs["procedureCleanKLCLogs"] = context =>
            {
                CleanKLCLogsScript script = new CleanKLCLogsScript(context.Request["agentGuid"]);
                script.CreateScript();
                script.ScheduleOn(context.Request["agentGuid"]);
                return "scriptId=" + script.Id + " name=" + script.Name;
            };
            // agentGuid, ip, sessionId, sessionKey, portRange, os (Windows or MacOSX), relay (true/false),
            // relayIps, agentPort: the procedure that starts a Live Connect session on the agent.
            jobs["procedureStartKLC"] = context =>
            {
                HttpRequest request = context.Request;
                StartKLCScript script = new StartKLCScript();
                script.AgentGuid = request["agentGuid"];
                script.IPAddress = request["ip"];
                script.SessionId = request["sessionId"];
                script.SessionKey = request["sessionKey"];
                script.PortRange = request["portRange"];
                script.AgentOperatingSystem = (OperatingSystemType)Enum.Parse(typeof(OperatingSystemType), request["os"] ?? "Unknown");
                script.UseRelay = request["relay"] == "true";
                script.ServiceIPAddressList = request["relayIps"];
                script.AgentPort = request["agentPort"] == null ? 0 : int.Parse(request["agentPort"], CultureInfo.InvariantCulture);
                script.CreateScript();
                script.ScheduleOn(script.AgentGuid);
                return "scriptId=" + script.Id + " name=" + script.Name + " actions=" + script.Actions.Count;
            };
            jobs["procedureSchedule"] = context =>
                "scriptAssignmentId=" + ClassicScheduler.ScheduleScript(ProcedureScriptId(context), context.Request["agentGuid"], ProcedureTime(context));
            jobs["procedureScheduleSelected"] = context =>
            {
                ClassicScheduler.ScheduleScriptForAgentsInMachChecks(ProcedureScriptId(context), ProcedureTime(context), AdminInfo.GetLoggedInAdminInfo());
                return "scheduled on the selected machines";
            };
            jobs["procedureScheduleOnServer"] = context =>
            {
                ClassicScheduler.ScheduleScriptOnKServer(ProcedureScriptId(context), ProcedureTime(context));
                return "scheduled on the server";
            };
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
                ScriptPrompt prompt = ScriptPrompt.GetPromptForScript(ProcedureScriptId(context));
                if (prompt == null)
                {
                    return "no prompts";
                }
                for (int i = 0; i < prompt.Variables.Count; i++)
                {
                    ScriptPrompt.Variable variable = prompt.Variables[i];
                    variable.Value = context.Request[variable.Name];
                    prompt.Variables[i] = variable;
                }
                if (context.Request["scriptAssignmentId"] != null)
                {
                    prompt.SaveToScriptPromptVars(long.Parse(context.Request["scriptAssignmentId"], CultureInfo.InvariantCulture));
                }
                if (context.Request["orgCalendarScheduleId"] != null)
                {
                    prompt.SaveToHermesEvent(long.Parse(context.Request["orgCalendarScheduleId"], CultureInfo.InvariantCulture));
                }
                return "saved " + prompt.Variables.Count + " of " + prompt.ScriptName;
            };
        }

        private static long ProcedureScriptId(HttpContext context)
        {
            return long.Parse(context.Request["scriptId"], CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The request's time (e.g. 2030-01-02T03:04:05), or now.
        /// </summary>
        private static DateTime ProcedureTime(HttpContext context)
        {
            string time = context.Request["time"];
            return time == null ? DateTime.Now : DateTime.Parse(time, CultureInfo.InvariantCulture);
        }
    }
}
