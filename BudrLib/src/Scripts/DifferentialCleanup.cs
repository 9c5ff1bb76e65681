using Pridavex.SB.VSAInterop.AgentProcedure;
using Pridavex.SB.VSAInterop.AgentProcedure.Action;
using Pridavex.SB.VSAInterop.Agent;
using System.IO;
using System;

namespace BudrLib.Scripts
{
    /// <summary>
    /// Deletes the current set of differential backups that are all within the ./lastDiff folder
    /// </summary>
    public class DifferentialCleanup : Script
    {
        /// <summary>
        /// Create the script
        /// </summary>
        public DifferentialCleanup(String agentGuid, BackupType type, BackupParameters parameters)
        {
            // generate a script name - human readable only...
            Name = (type == BackupType.Volume ? "DiffVolDelete" : "DiffFldrDelete") + agentGuid;

            // get the backup set in question
            String agentBackupSet = BackupUtilities.GetLatestBackupSetFolderName(agentGuid, type);
            // Without a backup set there is no path to build, so the script is refused rather than
            // run against the type folder.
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
            // add the action to delete the lastDiff folder
            AddAction(new ExecuteShellCommand(cmd + " &#34;" + Path.Combine(toPath, "lastDiff") + "&#34;", RunAs.User), true); 
        }        
    }
}
