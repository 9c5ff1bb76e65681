using Pridavex.SB.VSAInterop.AgentProcedure;
using Pridavex.SB.VSAInterop.AgentProcedure.Action;
using System.IO;
using System;

namespace BudrLib.Scripts
{
    /// <summary>
    /// Prepare the agent for cleanup of the current differential backup
    /// </summary>
    public class DifferentialCleanupPrep : Script
    {
        /// <summary>
        /// Create the script
        /// </summary>
        public DifferentialCleanupPrep(String agentGuid, BackupType type, BackupParameters parameters, int indexOfJustCreatedTib)
        {
            // generate a script name - human readable only...
            Name = (type == BackupType.Volume ? "DiffVolCleanup" : "DiffFldrCleanup") + agentGuid;

            // get the backup set in question
            String agentBackupSet = BackupUtilities.GetLatestBackupSetFolderName(agentGuid, type);
            // Without a backup set the move targets cannot be built, so the script is refused.
            if (String.IsNullOrEmpty(agentBackupSet))
            {
                throw new BackupException("Could not find the backup set");
            }

            // calculate the path
            String toPath = Path.Combine(Path.Combine(Path.Combine(parameters.ImageLocation, agentGuid), BackupUtilities.GetBackupSetSubDirectory(type)), agentBackupSet);

            // find the first backup we need to move
            int firstDiffTibNumber = BackupUtilities.GetFirstDifferentialTibIndex(parameters.Id, type);
            // An index of zero or below means no differential exists yet to move.
            if (firstDiffTibNumber <= 0)
            {
                throw new BackupException("Could not find the first differential backup");
            }

            // we will need to log in at least to check for space on audit shares...
            AddAction(new UseCredentials(), true);

            // add a folder to store the current differentials
            AddAction(new ExecuteShellCommand("mkdir &#34;" + Path.Combine(toPath, "lastDiff") + "&#34;", RunAs.User), true); 

            // Moves every tib from the first differential up to and including the one just
            // created, e.g. first 3 and just-created 5 moves tibs 3, 4 and 5.
            for (int i = firstDiffTibNumber; i <= indexOfJustCreatedTib; i++)
            {
                // File names must match the image naming for the type, e.g. index 4 gives
                // "volBackup4.tib" or "folderBackup4.tib".
                String name = String.Format(type == BackupType.Volume ? "volBackup{0}.tib" : "folderBackup{0}.tib", i);

                // Each tib moves into lastDiff in the same set folder, so
                // RestoreLastDifferentialScript can move them back.
                AddAction(new ExecuteShellCommand("move &#34;" + Path.Combine(toPath, name) + "&#34; &#34;" + Path.Combine(toPath, "lastDiff") + "&#34;", RunAs.User), true); 
            }
        }        
    }    
}
