using System;
using System.IO;
using Pridavex.SB.VSAInterop;
using Pridavex.SB.VSAInterop.Agent;
using Pridavex.SB.VSAInterop.AgentProcedure;
using Pridavex.SB.VSAInterop.AgentProcedure.Action;

namespace BudrLib.Scripts
{
    /// <summary>
    /// Restore the backup to an unconsolidated state
    /// </summary>
    public class RestoreLastDifferentialScript : Script
    {
        /// <summary>
        /// Create the script
        /// </summary>
        /// <param name="agentGuid">agent</param>
        /// <param name="type">backup type</param>
        /// <param name="parameters">parameters</param>
        public RestoreLastDifferentialScript(string agentGuid, BackupType type, BackupParameters parameters)
        {
            // generate a script name - human readable only...
            Name = (type == BackupType.Volume ? "RestoreDiffVol" : "RestoreDiffFldr") + agentGuid;

            // get the backup set in question
            String agentBackupSet = BackupUtilities.GetLatestBackupSetFolderName(agentGuid, type);
            // Without a backup set there is no lastDiff folder to restore from, so the script is
            // refused.
            if (String.IsNullOrEmpty(agentBackupSet))
            {
                throw new BackupException("Could not find the backup set");
            }

            // calculate the path
            String toPath = Path.Combine(Path.Combine(Path.Combine(parameters.ImageLocation, agentGuid), BackupUtilities.GetBackupSetSubDirectory(type)), agentBackupSet);

            // determine the shell command to execute
            String cmd;
            AgentOsInfo info = new AgentOsInfo(agentGuid);
            // Windows 9x lacks "rmdir /S", so deltree is used there; both forms remove the tree
            // silently.
            if (info.IsWindows9x)
            {
                cmd = "deltree /Y";
            }
            else
            {
                cmd = "rmdir /S /Q";
            }

            // we will need to log in at least to check for space on audit shares...
            AddAction(new UseCredentials(), true);

            // add a command to move the tibs back            
            AddAction(new ExecuteShellCommand("move &#34;" + toPath + "\\lastDiff\\*.*&#34; &#34;" + toPath + "&#34;", RunAs.User), false);

            // add the action to delete the lastDiff folder 
            AddAction(new ExecuteShellCommand(cmd + " &#34;" + toPath + "\\lastDiff&#34;", RunAs.User), true); 
        }
    }
}
