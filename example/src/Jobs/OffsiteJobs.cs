/*
 * Registers the offsite-replication and backup-settings jobs. They check and schedule the
 * synthetic-full queue and record the end of a synthetic full, which counts as succeeded unless
 * succeeded=false in any case. Other jobs read status trees as JSON, resend or extend ignore
 * lists, and choose how an agent's next backup runs. Jobs that work per backup kind read it
 * through RequestedBackupType, and most return a line naming the server or agent they acted on.
 */
using System;
using System.Collections.Generic;
using System.Web;
using BudrLib;
using BudrLib.Scripts;
using Newtonsoft.Json;

namespace Example
{
    public partial class JobsHandler
    {
        private static BackupType RequestedBackupType(HttpContext context)
        {
            // Only folder, in any case, selects Folder; anything else, including no type at all,
            // selects Volume.
            return String.Equals(context.Request["type"], "folder", StringComparison.OrdinalIgnoreCase) ? BackupType.Folder : BackupType.Volume;
        }

        static partial void AddOffsiteJobs(Dictionary<string, Func<HttpContext, string>> jobs)
        {
            // The offsite synthetic-full queue: readiness of a local server's queued items, dispatch on the offsite server.
            jobs["offsiteSyntheticFullReady"] = context =>
            {
                string reasons = OffsiteStatus.CheckIfOffsiteSyntheticFullIsReady(context.Request["server"], context.Request["client"]);
                // Deferral reasons come one per line and are joined with | to fit one line; an
                // empty result means nothing is held back.
                return reasons.Length == 0 ? "nothing deferred" : reasons.Replace("\n", " | ");
            };
            jobs["offsiteScheduleSyntheticFull"] = context =>
            {
                BackupUtilities.ScheduleOffsiteSyntheticFullIfNecessary(context.Request["server"]);
                return "checked " + context.Request["server"];
            };

            // The offsite server reports that the synthetic full script has finished.
            jobs["offsiteSyntheticFullDone"] = context => OffsiteSyntheticFullDone.Finish(context.Request["server"],
                context.Request["managedFilesPath"], !String.Equals(context.Request["succeeded"], "false", StringComparison.OrdinalIgnoreCase));
            jobs["offsiteClearLastBackupSet"] = context =>
            {
                OffsiteSyntheticFullDone.ClearLastBackupSet(context.Request["server"]);
                return "cleared " + context.Request["server"];
            };
            jobs["offsiteMarkInProcessFailed"] = context =>
            {
                // message is passed along with the server when its in-process items are marked
                // failed.
                OffsiteSyntheticFullDone.MarkAllInProcessAsFailed(context.Request["server"], context.Request["message"]);
                return "marked " + context.Request["server"];
            };

            // The replication status trees and the local servers of an offsite server, as the monitor pages get them.
            jobs["offsiteServerStatus"] = context => JsonConvert.SerializeObject(OffsiteStatus.RetreiveOffsiteServerStatus(context.Request["agentGuid"]));
            jobs["localServerStatus"] = context => JsonConvert.SerializeObject(OffsiteStatus.RetreiveLocalServerStatus(context.Request["agentGuid"]));
            // Unlike the status jobs, this one takes the server and the caller's session id from
            // the request.
            jobs["localServers"] = context => JsonConvert.SerializeObject(OffsiteStatus.getAssociatedLocalservers(context.Request["server"], context.Request["sessionId"]));

            // Ignore lists: send the lists again, or add a directory or tibs to one machine's list.
            jobs["distributeIgnoreList"] = context =>
            {
                // Without agentGuid the lists go to AllPossible, and the reply names that same
                // target.
                BackupUtilities.DistributeIgnoreList(context.Request["agentGuid"] ?? "AllPossible");
                return "distributed " + (context.Request["agentGuid"] ?? "AllPossible");
            };
            jobs["addToIgnoreList"] = context =>
            {
                string tibs = context.Request["tibs"];
                // tibs splits on | keeping empty pieces and becomes null when absent or empty.
                // validSets drops empty pieces and is an empty list when absent, so validSets=a||b
                // gives a and b. offsiteServer is true only for 1, and missingPath defaults to
                // empty.
                AddToIgnoreListScript script = new AddToIgnoreListScript(context.Request["agentGuid"], context.Request["offsiteServer"] == "1",
                    context.Request["directory"], String.IsNullOrEmpty(tibs) ? null : new List<string>(tibs.Split('|')), context.Request["backedUp"],
                    new List<string>((context.Request["validSets"] ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)), context.Request["missingPath"] ?? "");
                // The script is created, then scheduled on the same agent it was built for.
                script.CreateScript();
                script.ScheduleOn(context.Request["agentGuid"]);
                return "scriptId=" + script.Id + " name=" + script.Name;
            };

            // The next backup's kind.
            jobs["nextBackupFull"] = context =>
            {
                // type is read again for the reply, so the reply names the same kind that was set.
                BackupUtilities.ScheduleNextAgentBackupAsFull(context.Request["agentGuid"], RequestedBackupType(context));
                return "next " + RequestedBackupType(context) + " backup of " + context.Request["agentGuid"] + " is full";
            };
            jobs["nextFullComplete"] = context =>
            {
                BackupUtilities.MakeNextFullBeACompleteFull(context.Request["agentGuid"], RequestedBackupType(context));
                return "next " + RequestedBackupType(context) + " full of " + context.Request["agentGuid"] + " is complete";
            };
            jobs["syntheticFullOption"] = context =>
            {
                // option is matched to a SyntheticFullOption name ignoring case; an unknown or
                // missing option throws before any setting changes.
                SyntheticFullOption option = (SyntheticFullOption)Enum.Parse(typeof(SyntheticFullOption), context.Request["option"], true);
                BackupUtilities.SetSyntheticFullOption(context.Request["agentGuid"], RequestedBackupType(context), option);
                return RequestedBackupType(context) + " synthetic full option of " + context.Request["agentGuid"] + " is " + option;
            };
        }
    }
}
