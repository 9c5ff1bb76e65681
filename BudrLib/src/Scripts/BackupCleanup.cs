using System;
using System.IO;
using Pridavex.SB.VSAInterop;
using Pridavex.SB.VSAInterop.Agent;
using Pridavex.SB.VSAInterop.AgentProcedure;
using Pridavex.SB.VSAInterop.AgentProcedure.Action;
using System.Collections.Generic;

namespace BudrLib.Scripts
{
    /// <summary>
    /// Delete an entire backup set
    /// </summary>
    public class BackupCleanup : Script
    {
        /// <summary>
        /// Create the script
        /// </summary>
        /// <param name="agentGuid">agent</param>
        /// <param name="type">backup type</param>
        /// <param name="parameters">parameters</param>
        /// <param name="backupSetsToDelete">the backup sets to delete</param>
        public BackupCleanup(string agentGuid, BackupType type, BackupParameters parameters, List<String> backupSetsToDelete)
        {
            // generate a script name - human readable only...
            Name = (type == BackupType.Volume ? "BackupVolCleanup" : "BackupFldrCleanup") + agentGuid;

            // Sets are found under ImageLocation\agentGuid\subdirectory for the type, and each
            // listed folder name is resolved under that path.
            String toPath = Path.Combine(Path.Combine(parameters.ImageLocation, agentGuid), BackupUtilities.GetBackupSetSubDirectory(type));

            // determine the shell command to execute
            String cmd;
            AgentOsInfo info = new AgentOsInfo(agentGuid);
            // Windows 9x has no "rmdir /S", so deltree is used there; both forms remove the whole
            // tree without prompting.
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
            // add the action to delete each backup set
            foreach (String folder in backupSetsToDelete)
            {
                // One delete step is added per set; each folder path is quoted so spaces survive
                // the shell.
                AddAction(new ExecuteShellCommand(cmd + " &#34;" + Path.Combine(toPath, folder) + "&#34;", RunAs.User), true);
            }
        }
    }
}
