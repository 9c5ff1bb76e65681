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
    /// Delete stuff that was overwritten
    /// </summary>
    public class OverWritingCleanup : Script
    {
        /// <summary>
        /// Create the script
        /// </summary>
        /// <param name="agentGuid">agent</param>
        /// <param name="backupSetPath">folder of the backup set</param>
        /// <param name="tibsToDelete">names of the tibs to delete</param>
        public OverWritingCleanup(string agentGuid, string backupSetPath, List<String> tibsToDelete)
        {
            // The agent guid is appended so each agent gets its own script name.
            Name = "OverWritingCleanup" + agentGuid;

            // Credentials are applied first so the delete commands run with access to the backup
            // share.
            AddAction(new UseCredentials(), true);

            foreach (String name in tibsToDelete)
            {
                // /Q suppresses the confirmation prompt, which would otherwise stall an unattended
                // agent procedure.
                String cmd = "del /Q";
                // Quotes keep paths that contain spaces as one argument; an empty list yields a
                // script with only the credentials step.
                cmd += " &#34;" + Path.Combine(backupSetPath, name) + "&#34;";
                AddAction(new ExecuteShellCommand(cmd, RunAs.User), true);
            }            
        }
    }
}
