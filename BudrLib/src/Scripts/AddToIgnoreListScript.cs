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
    /// Script which adds lines to the offsite ignored TIBs list (as opposed to actually 
    ///  distributing the entire list again).
    ///  
    /// Specify either a directory you want to ignore, or specify a list of full paths to 
    ///  TIB files that you want to ignore.
    /// </summary>
    public class AddToIgnoreListScript : DistributeIgnoreListScript
    {
        /// <summary>
        /// Create and execute a script to add to the exclude file
        /// </summary>
        /// <param name="agentGuid">agent</param>
        /// <param name="offsiteServer">offsite server?</param>
        /// <param name="newDirectory">new directory to exclude</param>
        /// <param name="newFullTibs">new list of full TIB file paths to exclude</param>
        /// <param name="agentGuidThatWasBackedUp">agent guid of the agent that was being backed up or re-synchronized</param>
        /// <param name="validBackupSets">list of backup sets that the agent knows are valid</param>
        /// <param name="missingPath">path checked for the agent that was backed up</param>
        public AddToIgnoreListScript(String agentGuid, bool offsiteServer, String newDirectory, List<String> newFullTibs, String agentGuidThatWasBackedUp, 
            List<String> validBackupSets, String missingPath)
            : base(agentGuid, offsiteServer, string.Format("Add to Offsite {0} Ignore List - {1}", offsiteServer ? "Server" : "Client", agentGuid))
        {
            // some sanity checking
            if (newDirectory != null && newFullTibs != null)
            {
                // Passing both would leave it unclear which one becomes the new entry, so the
                // caller must pick one; passing neither only rewrites the filtered existing list.
                throw new ArgumentException("You may only exclude either a directory or a list of tibs at one time");
            }

            // determine the directory from the full tibs if we were just passed a list of tibs
            String newFullTibDirectory = null;
            if (newFullTibs != null && newFullTibs.Count > 0)
            {
                // All tibs in the list are assumed to share the first one's folder, so only that
                // folder is used to filter old lines.
                newFullTibDirectory = Path.GetDirectoryName(newFullTibs[0]);
                // A trailing backslash lets the filter below match the folder line exactly or as a
                // path suffix, and the tibs listed in it as a path prefix, e.g. "C:\sets\A"
                // becomes "C:\sets\A\".
                if (!newFullTibDirectory.EndsWith("\\"))
                {
                    newFullTibDirectory = newFullTibDirectory + "\\";
                }
            }

            // get the main data from the agent
            AgentPath path = new AgentPath(agentGuid);
            // The list is kept in the agent's audit profile folder and is rewritten in full on
            // each call.
            String filePath = Path.Combine(path.UserProfileAuditPath, IgnoreListName);

            // gather the current exclude list - ignoring any new tibs or new directory on the process - that way we don't keep regurgitating the same lines during
            // multiple events - e.g. this is not an offsite, there is an offsite, we exclude the tibs, rinse and repeat.
            List<String> allLines = new List<String>();
            // With no file yet, the rewritten file holds only the new directory or tibs.
            if (File.Exists(filePath))
            {
                using (StreamReader reader = new StreamReader(filePath))
                {
                    String line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // determine whether to NOT exclude the line...
                        bool keepLine = false;
                        // not one of the tibs we're trying to add
                        if (newFullTibDirectory == null || (line != newFullTibDirectory && !line.EndsWith(newFullTibDirectory) && !line.StartsWith(newFullTibDirectory)))
                        {
                            // the line is not an exclusion for the agent that was backed up
                            // or it's for the agent that was backed up but its backup
                            // set is failling/incomplete/not deleted
                            if (line.IndexOf(agentGuidThatWasBackedUp) < 0 &&
                                missingPath.IndexOf(agentGuidThatWasBackedUp) < 0)
                            {
                                // The line is kept when neither the line nor missingPath contains
                                // the backed-up agent's guid.
                                keepLine = true;
                            }
                            else
                            {
                                // Otherwise the line survives only if it names one of the backup
                                // sets the agent reports as valid; an empty list drops every such
                                // line.
                                foreach (string validGuid in validBackupSets)
                                {
                                    if (line.IndexOf(validGuid) >= 0)
                                    {
                                        keepLine = true;
                                        break;
                                    }                                        
                                }
                            }                                
                        }
                        
                        if (keepLine)
                        {
                            allLines.Add(line);
                        }
                    }
                }
            }

            // add the directory or new list to the exclude file
            if (newDirectory != null)
            {
                // Directory entries are stored with a trailing backslash so they match the folder
                // form used by the filter above.
                if (!newDirectory.EndsWith("\\"))
                {
                    newDirectory = newDirectory + "\\";
                }
                
                allLines.Add(newDirectory);
            }
            else if (newFullTibs != null)
            {
                // Individual tibs are written as full paths exactly as given, without normalising.
                allLines.AddRange(newFullTibs);
            }

            // re-write the file
            using (StreamWriter writer = new StreamWriter(filePath))
            {
                foreach (String line in allLines)
                {
                    writer.WriteLine(line);
                }
            }
        }
    }
}
