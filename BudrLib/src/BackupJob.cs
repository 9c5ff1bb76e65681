using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Text.RegularExpressions;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;

using Pridavex.SB.VSAInterop.DB;
using Pridavex.SB.VSAInterop.DBData;
using Pridavex.SB.VSAInterop.Scheduler;
using Pridavex.SB.VSAInterop.HelperApp;
using Pridavex.Utility.Globalization;

using BudrLib.Scripts;
using BudrLib.Alerts;

namespace BudrLib
{
    /// <summary>
    /// Post-processing of one finished backup for one agent: log parsing, status rows, alerts and
    /// follow-up scripts.
    /// </summary>
    public class BackupJob : AcronisJob
    {
        /// <summary>
        /// Used when the failure path must build a job around a failure log entry.
        /// </summary>
        private BackupJob(
            String agentGuid,
            BackupLogEntry entry)
            : base(agentGuid, entry)
        {
        }

        private BackupJob(
            String agentGuid
            )
            : base(agentGuid)
        {
        }


        /// <summary>
        /// Reads the backup log, and performs all of the work that follows from a complete backup
        ///  The log is inserted into the DB regardless of the success of the backup or not
        /// </summary>
        /// <param name="agentGuid">the agent that just completed a backup</param>
        /// <returns>The object to access the information processed from the backup</returns>
        public static BackupJob CreateFromBackupLog(String agentGuid)
        {
            BackupJob backup = null; // We need to distinguish between not having created the BackupJob and the latter not having successfully completed.

            try
            {
                // Created before the second-call check. The early return below leaves the log
                // entry null, so the finally block writes nothing for it.
                backup = new BackupJob(agentGuid);

                // Check if this is the second call
                if (BackupUtilities.CheckIfThisIsSecondCall(agentGuid, BackupScriptIds.BackupDone))
                {
                    // Do not follow through on this repeat completetion script.
                    return backup;
                }

                // parse the backup log - first order of business
                backup.ReadLatestBackupInformation();
                // ReadAndCleanupBackupLog reads m_fullOrPartial and the start and complete times,
                // so it stays after ReadLatestBackupInformation.
                backup.ReadAndCleanupBackupLog();

                // Read output of directory - needed for file size and index info
                backup.ReadBackupDirectoryListing();

                // Must follow the directory listing. It writes m_lastTibIndex, m_spaceTaken and
                // the archive index that the listing may have filled in.
                backup.UpdateBackupStatus();

                // Only reached when nothing above threw. A Failed log always throws in
                // ReadAndCleanupBackupLog, so success alerts are never sent for a failed log.
                backup.ProcessSuccessfulBackup();

                // synthetic fulls should only be run rarely when we expect to do it
                if (!backup.m_parameters.AutoVerify)
                {
                    backup.HandleSyntheticFull();
                }

                // Adjusts both the volume and the folder schedule pairs, whatever m_type is.
                backup.EnsureNextIncrementalSpacing();


            }
            catch (Exception e)
            {
                // This happens before the log goes into the DB, so we just add error notes to it

                // Acronis error codes are well known and can be translated into a better message
                // In other cases extract the message out of the exception
                // NullReference exceptions should be interpreted as failure to create a BackupLogEntry

                String message = null;
                List<String> extraInfo = new List<string>();

                if (e is AcronisFailureException)
                {
                    message = c_acronisError; // no more details to add
                }
                else if (e is NoLogException)
                {
                    message = c_noLogFile; // no more details to add
                }
                else if (e is BackupException)
                {
                    message = e.Message; // no more details to add
                }
                else
                {
                    // If no log entry exists yet, the generic message becomes the headline.
                    // Otherwise the parsed entry text is kept, and a note plus the exception
                    // message go to the details.
                    if ((backup == null) || (backup.m_logEntry == null))
                    {
                        message = c_failedToParseBackup;
                    }
                    else
                    {
                        extraInfo.Add(c_encounteredFailureParsing);
                    }

                    extraInfo.Add(e.Message);
                }

                if (backup != null)
                {
                    backup.RescheduleForceFullIfNecessary();
                }

                // Modify the BackupLogEntry
                BackupLogEntry logEntry = ((backup == null) ? null : backup.m_logEntry);
                if (logEntry == null)
                {
                    logEntry = new BackupLogEntry();
                }
                logEntry.Status = BackupStatus.Failed;
                // Precedence: text already in the log, then the category message, then
                // c_unknownError. message is null only in the generic branch when a log entry
                // already existed.
                logEntry.EntryText = logEntry.EntryText ?? message ?? c_unknownError;
                foreach (String extra in extraInfo)
                {
                    logEntry.AddDetailsText(extra);
                }


                if (backup == null)
                {
                    // Reached when the constructor itself threw. The job is rebuilt around the
                    // failure entry so the alert, status update and finally block have an object
                    // to use.
                    backup = new BackupJob(agentGuid, logEntry);
                }
                else
                {
                    backup.m_logEntry = logEntry;
                }


                // With an unknown type or no parameters, there is no row to address for the
                // synthetic-full option.
                if ((backup.m_type != BackupType.Unknown) && (backup.m_parameters != null))
                {
                    // Pending means a full was meant to become synthetic and failed first. Going
                    // back to Enabled retries the normal cycle.
                    if (backup.m_parameters.SyntheticFullOption == SyntheticFullOption.Pending)
                    {
                        // This means we were a full that didn't transition to synthetic - had a failure
                        BackupUtilities.SetSyntheticFullOption(agentGuid, backup.m_type, SyntheticFullOption.Enabled);
                    }
                    else if (backup.m_parameters.SyntheticFullOption == SyntheticFullOption.Enabled)
                    {
                        if (backup.m_fullOrPartial == BackupFullOrPartial.Full || backup.m_fullOrPartial == BackupFullOrPartial.SyntheticFull)
                        {
                            // We were a full and failure, schedule synthetic next time
                            BackupUtilities.SetSyntheticFullOption(agentGuid, backup.m_type, SyntheticFullOption.NextFullShouldBeSynthetic);
                        }
                    }
                }


                // Note that this can potentially be run a second time on a single failure
                backup.UpdateBackupStatusWithFailure();

                BackupFailureAlert emailTrigger = new BackupFailureAlert(agentGuid, backup.m_type, logEntry.EntryText, backup.m_logEntry.DetailsText);
                emailTrigger.Save();

                // Only UnusableTibException leads to CleanupAfterFailure; in the code here it is
                // thrown only for a failed synthetic full with an entry text.
                if (e is UnusableTibException)
                {
                    // Don't attempt to continue as we know we won't succeed - database is in a bad state
                    backup.CleanupAfterFailure();
                }

            }
            finally
            {
                if (backup != null && backup.m_logEntry != null)
                {
                    // Runs on success and failure, not on the second-call return. The post script is
                    // scheduled before the log row is written.
                    backup.SchedulePostScript();

                    backup.InsertBackupLog();
                }

            }

            return backup;
        }


        /// <summary>
        /// This reads the backup log, and interprets the contents into an object model
        /// The XML is cleaned for backup client usability
        /// </summary>
        protected void ReadAndCleanupBackupLog()
        {
            String backupLog = Path.Combine(AuditDirectory, "volBackupLog.xml");
            AcronisLogReader reader = new AcronisLogReader(m_agentGuid, backupLog);
            reader.ReadBackupLog(out m_logEntry, out m_acronisArchiveIndex);
            // Runs before any status check throws, so the log file is dealt with on failed backups
            // too.
            CleanupOldLog(backupLog, "Backup");

            if (m_fullOrPartial == BackupFullOrPartial.SyntheticFull)
            {
                // Must run before the status checks below, since the synthetic-full messages can
                // set Status and EntryText.
                BackupUtilities.ProcessSyntheticFullMessages(m_agentGuid, AuditDirectory, m_type, m_logEntry, false);
                if (m_logEntry.Status == BackupStatus.Failed)
                {
                    // With no entry text, this is treated as an ordinary client failure. With a
                    // text from the synthetic-full messages, the set already holds the bad data,
                    // so UnusableTibException makes the catch block run CleanupAfterFailure.
                    if (m_logEntry.EntryText == null)
                    {
                        if (m_logEntry.NoLogFile)
                        {
                            throw new NoLogException();
                        }
                        AnalyseFailure(m_startTime, m_completeTime, m_logEntry.EntryText);

                        throw new AcronisFailureException();
                    }
                    else
                    {
                        // This is unrecoverable given the improper backup (just created) is already in the tib
                        throw new UnusableTibException(m_logEntry.EntryText);
                    }
                }
            }

            // Reached for every backup type. For synthetic fulls, only when the synthetic branch
            // above did not throw.
            if (m_logEntry.Status == BackupStatus.Failed)
            {
                // A missing log skips AnalyseFailure, as in the synthetic-full branch.
                if (m_logEntry.NoLogFile)
                {
                    throw new NoLogException();
                }
                
                AnalyseFailure(m_startTime, m_completeTime, m_logEntry.EntryText);

                throw new AcronisFailureException();
            }
            else if (
                (m_logEntry.Status == BackupStatus.SucceededButIncrementalRanAsFull) ||
                (m_logEntry.Status == BackupStatus.SucceededButDifferentialRanAsFull))
            {
                // The log reported a full where a partial backup was expected. If a full was
                // scheduled anyway, the marker is cleared. Otherwise the status keeps the marker,
                // so UpdateBackupStatus writes backupType 'ful', and m_fullOrPartial becomes Full
                // so the full-only steps below run.
                if (m_fullOrPartial == BackupFullOrPartial.Full)
                {
                    m_logEntry.Status = BackupStatus.Succeeded;
                }
                else
                {
                    m_fullOrPartial = BackupFullOrPartial.Full;
                }
            }

            // -1 means the backup log gave no archive index.
            if (m_acronisArchiveIndex == -1)
            {
                // This can be the case with synthetic fulls and full backups. 
                // One time we need to find the appropriate index, is for synthetic full.
                // Even though an archive index may not yet apply, we need to have a proper
                // figure before moving on to later steps. So we read the pitLog right after archiveIndex file,
                // under the presumption that this is just after a full backup and thus starts at one

                String pitLog = Path.Combine(AuditDirectory, "pitLog.xml");
                String lastPitLog = Path.Combine(AuditDirectory, "pitLog-last.xml");

                if (File.Exists(lastPitLog))
                {
                    // File.Move throws if the destination exists, so the previous copy is removed
                    // first.
                    File.Delete(lastPitLog);

                }
                if (File.Exists(pitLog))
                {
                    AcronisLogReader pitLogReader = new AcronisLogReader(m_agentGuid, pitLog);
                    BackupLogEntry notNeeded;

                    // Only the index is wanted from pitLog.xml; the entry it yields is discarded.
                    pitLogReader.ReadBackupLog(out notNeeded, out m_acronisArchiveIndex);
                    File.Move(pitLog, lastPitLog);

                }
            }

            // Still unknown after pitLog.xml; ReadBackupDirectoryListing later substitutes the
            // highest file index.
            if (m_acronisArchiveIndex == -1)
            {
                m_logEntry.AddDetailsText(c_failedToFindIndexNumber);
            }
        }


        /// <summary>
        /// This reads the directory listing of the backup location taken by the client
        /// The output is interpreted to show the existing backups
        /// </summary>
        private void ReadBackupDirectoryListing()
        {
            /// 1. Grab the file size(total backup size), and existing backup tib file count(minus first volume TIB)
            /// 2. Determine which index file corresponds to the delta files
            ///

            String newPath = Path.Combine(AuditDirectory, "backupDataDir.xml");
            String oldPath = Path.Combine(AuditDirectory, "oldBackupDataDir.xml");

            // The two lists index -> size
            List<TibInfo> tibCurrentList = new List<TibInfo>();
            List<TibInfo> tibOldList = new List<TibInfo>();

            // The index group is optional. volBackup.tib has no digits and becomes index 1;
            // volBackup3.tib becomes index 3. Matching ignores case.
            Regex tibMatcher = new Regex((m_type == BackupType.Volume) ? "volBackup(?<tibIndex>\\d+)?.tib" : "folderBackup(?<tibIndex>\\d+)?.tib", RegexOptions.IgnoreCase);

            DirectoryListingParser newListing = null;
            DirectoryListingParser oldListing = null;

            try
            {
                // Parse errors become a BackupException, whose message the catch block in
                // CreateFromBackupLog uses unchanged as the entry text.
                newListing = new DirectoryListingParser(newPath);
                // The before-backup listing is read only for incremental and differential runs and
                // only if the file exists. Without it, overwrite detection is skipped.
                if ((m_fullOrPartial == BackupFullOrPartial.Incremental) || (m_fullOrPartial == BackupFullOrPartial.Differential))
                {
                    // we don't know where we'll end up, so we took a listing before and after the backup
                    if (File.Exists(oldPath))
                    {
                        oldListing = new DirectoryListingParser(oldPath);
                    }
                }
            }
            catch (DirectoryListingParserException e)
            {
                throw new BackupException(Xlate.Format("Failed to read backup directory. The client retrieved the following error: {0}", e.Message));
            }


            foreach (DirectoryListing dirlist in newListing.DirectoryListings)
            {
                if (!dirlist.IsADirectory)
                {
                    // We need to match the file to its index and add it to the newTibList
                    Match m = tibMatcher.Match(dirlist.FileName);
                    if (m.Success)
                    {
                        TibInfo info = new TibInfo();
                        info.FileName = dirlist.FileName;
                        // A missing size counts as 0 bytes.
                        info.FileSize = dirlist.FileSize ?? 0;

                        String idx = m.Groups["tibIndex"].Value;
                        if (idx.Length == 0)
                        {
                            // It's the full volume, so we don't have an index and it's the first index
                            info.Index = 1;
                        }
                        else
                        {
                            // If TryParse fails (for example, a digit run too long for int), Index
                            // is set to 0.
                            int.TryParse(idx, out info.Index);
                        }

                        tibCurrentList.Add(info);
                    }
                }
            }


            if (oldListing != null)
            {
                foreach (DirectoryListing dirlist in oldListing.DirectoryListings)
                {
                    if (!dirlist.IsADirectory)
                    {
                        // We need to match the file to its index and add it to the oldTibList
                        Match m = tibMatcher.Match(dirlist.FileName);
                        if (m.Success)
                        {
                            TibInfo info = new TibInfo();
                            info.FileName = dirlist.FileName;
                            info.FileSize = dirlist.FileSize ?? 0;

                            String idx = m.Groups["tibIndex"].Value;
                            if (idx.Length == 0)
                            {
                                // It's the full volume, so we don't have an index and it's the first index
                                info.Index = 1;
                            }
                            else
                            {
                                int.TryParse(idx, out info.Index);
                            }

                            tibOldList.Add(info);
                        }
                    }
                }
            }


            if ((m_fullOrPartial != BackupFullOrPartial.Full) && (m_fullOrPartial != BackupFullOrPartial.SyntheticFull))
            {
                if ((m_fullOrPartial == BackupFullOrPartial.Differential) && (m_parameters.IncrementalOrDifferential == BackupPartialType.LastDifferential))
                {
                    try
                    {
                        BackupUtilities.GetLastFullTibIndex(m_parameters.Id, m_type);
                    }
                    catch (BackupException)
                    {
                    }
                }
                else
                {
                    try
                    {
                        BackupUtilities.GetLatestTibIndex(m_parameters.Id, m_type);
                    }
                    catch (BackupException)
                    {
                    }
                }
            }


            {
                // When we have both an old and new list, we can check that
                // all the files in the old directory are somewhere in the new one and of the same size.
                // This is a sanity check to ensure the digity of the tib - that it has not been overwritten.

                /// Two ways we know we overwrite a TIB - either at the end we don't increment to a new file
                /// or in the middle we find the sizes of the past files different
                ///
                /// However, this test does not flag the case that a new TIB is exactly the same size as an old one.
                ///

                Dictionary<String, long> oldTibSizes = new Dictionary<String, long>();
                foreach (TibInfo tib in tibOldList)
                {
                    // Keyed by file name, so a repeated name keeps the last size listed.
                    oldTibSizes[tib.FileName] = tib.FileSize;
                }

                m_lastTibIndex = 0;
                m_spaceTaken = 0;
                int overwrittenFilesStart = int.MaxValue;

                // Without an old listing, oldTibSizes is empty and every tib counts as new.
                // m_spaceTaken is then the size of every matching file and m_lastTibIndex the
                // highest index present.
                foreach (TibInfo tib in tibCurrentList)
                {
                    // Worked example: old listing {volBackup.tib 100, volBackup2.tib 50}, new
                    // listing {volBackup.tib 100, volBackup2.tib 60, volBackup3.tib 40}.
                    // volBackup.tib is unchanged and skipped. volBackup2.tib changed size, so it
                    // counts as written and marks index 2 as overwritten. volBackup3.tib is new.
                    // Result: m_lastTibIndex 3, m_spaceTaken 100, overwrittenFilesStart 2.
                    if (oldTibSizes.ContainsKey(tib.FileName))
                    {
                        if (tib.FileSize != oldTibSizes[tib.FileName])
                        {
                            m_lastTibIndex = Math.Max(m_lastTibIndex, tib.Index);
                            m_spaceTaken += tib.FileSize;
                            overwrittenFilesStart = Math.Min(overwrittenFilesStart, tib.Index);
                        }
                    }
                    else
                    {
                        m_lastTibIndex = Math.Max(m_lastTibIndex, tib.Index);
                        m_spaceTaken += tib.FileSize;
                    }
                }



                // Overwrite handling only runs when a before-backup listing was read and at least
                // one file it listed changed size. Files that vanished or kept the same size are
                // not detected.
                if ((oldListing != null) && (overwrittenFilesStart < int.MaxValue))
                {

                    // Drops status rows of the current set (fullBakIndex = 1) from the first
                    // overwritten file index upward. statusType is 0 for volume and 2 otherwise,
                    // the same mapping UpdateBackupStatus uses.
                    String delete = "DELETE FROM backupStatus WHERE backupParamsId = @backupParamsId" +
                                    " AND statusType = @statusType AND fullBakIndex = 1 AND archiveIndex >= @overwriteIndex";

                    GenericClient.ExecuteNonQuery(new SqlCommand(delete)
                     {Parameters = {
                        new SqlParameter("backupParamsId", m_parameters.Id),
                        new SqlParameter("statusType", m_type == BackupType.Volume ? 0 : 2),
                        new SqlParameter("overwriteIndex", overwrittenFilesStart)}});

                    // Simply begin overwriting TIBs again
                    List<String> filesToCleanup = new List<string>();
                    foreach (TibInfo tib in tibCurrentList)
                    {
                        // Example: the old listing has indexes 1 to 4 and only index 2 changed,
                        // with no new file. m_lastTibIndex is then 2, so files 3 and 4 are queued
                        // for deletion on the client.
                        if (tib.Index > m_lastTibIndex)
                        {
                            filesToCleanup.Add(tib.FileName);
                        }
                    }

                    String latestBackupSet = BackupUtilities.GetLatestBackupSetFolderName(m_agentGuid, m_type);
                    String fullBackupSetDir = Path.Combine(Path.Combine(Path.Combine(m_parameters.ImageLocation, m_agentGuid), BackupUtilities.GetBackupSetSubDirectory(m_type)), latestBackupSet);

                    OverWritingCleanup script = new OverWritingCleanup(m_agentGuid, fullBackupSetDir, filesToCleanup);
                    script.CreateScript();
                    script.ScheduleOn(m_agentGuid);

                    BackupUtilities.InsertBackupLog(m_agentGuid, BackupLogType.Informational, BackupLogResult.Failure, Xlate.Format("Older backup files were overwritten during the backup process. This error caused some backups to be invalid, and thus removed from the database. The backups were likely overwritten due to a faulty NAS, too many machines writing to the image location at the same time, or spanning the backup at too small of a file size."));
                }



                // Fallback for a log and pitLog that gave no archive index. The highest written
                // file index stands in, as the c_failedToFindIndexNumber detail note says.
                if (m_acronisArchiveIndex == -1)
                {
                    m_acronisArchiveIndex = m_lastTibIndex;
                }

                // Saved on every run that reads the listing, using the free bytes reported with
                // the after-backup listing.
                FreeSpaceAlert lowStorageAlert = new FreeSpaceAlert(m_agentGuid, newListing.FreeBytesAvailable, m_parameters.ImageLocation, m_type);
                lowStorageAlert.Save();

            }
        }


        /// <summary>
        /// This cleans up the database in terms of any differential backup sets that are too high in the set
        /// </summary>
        private void CleanupOldDifferentialBackups()
        {
            try
            {
                int startOfNewSet = BackupUtilities.GetFirstDifferentialTibIndex(m_parameters.Id, m_type);
                // Anything at or below 1 would delete from the full backup row onward, so nothing
                // is removed.
                if (startOfNewSet <= 1)
                {
                    return;
                }

                String delete = "DELETE FROM backupStatus WHERE backupParamsId = @backupParamsId" +
                                    @" AND statusType = @statusType AND fullBakIndex = 1
                                 AND archiveIndex >= @firstDifferentialIndex";
                GenericClient.ExecuteNonQuery(new SqlCommand(delete)
                 {Parameters = {
                        new SqlParameter("backupParamsId", m_parameters.Id),
                        new SqlParameter("firstDifferentialIndex", startOfNewSet),
                        new SqlParameter("statusType", m_type == BackupType.Volume ? 0 : 2)
                     }});


            }
            catch (BackupException)
            {
                // backup client process crashed after full, so the table is already clean
            }
        }


        /// <summary>
        /// This updates the backup status using the BackupLogEntry object
        /// </summary>
        protected void UpdateBackupStatus()
        {
            if (m_fullOrPartial == BackupFullOrPartial.Differential && m_parameters.IncrementalOrDifferential == BackupPartialType.LastDifferential)
            {
                // Runs before the status update below, so the trimmed rows are gone first.
                CleanupOldDifferentialBackups();
            }


            String update = "UPDATE backupStatus SET ";

            // The marker can only still be here when the scheduled type was not full, because
            // ReadAndCleanupBackupLog resets it to Succeeded for a scheduled full.
            if (m_logEntry.Status == BackupStatus.SucceededButIncrementalRanAsFull ||
                m_logEntry.Status == BackupStatus.SucceededButDifferentialRanAsFull)
            {
                update += " backupType = 'ful', ";
            }

            // Only the most recent row for this params id and type is updated. Because of IN,
            // every row sharing that latest completeTime is updated. Note the mapping: backupIndex
            // takes the archive index from the log, and archiveIndex takes the highest tib file
            // number.
            update += " result = @backupResult, backupIndex = @backupIndex, archiveIndex = @archiveIndex, imageSize = @imageSize, logFile = @extraDetails " +
                             @" WHERE statusType = @statusType AND backupParamsId = @backupParamsId AND " +
                             @" completeTime IN (SELECT MAX(completeTime) FROM backupStatus " +
                             @" WHERE statusType = @statusType AND backupParamsId = @backupParamsId)";

            SqlCommand command = new SqlCommand(update);
            
            command.Parameters.Add(new SqlParameter("backupParamsId", m_parameters.Id));
           
            command.Parameters.Add(new SqlParameter("backupResult", Succeeded ? 1 : 0));
            
            command.Parameters.Add(new SqlParameter("backupIndex", m_acronisArchiveIndex));
            
            command.Parameters.Add(new SqlParameter("archiveIndex", m_lastTibIndex));
            
            command.Parameters.Add(new SqlParameter("imageSize", m_spaceTaken));
           
            String details = m_logEntry.DetailsText;
            // 4000 characters is the cap for the logFile column. DetailsText must not be null
            // here, or Substring throws.
            details = details.Substring(0, Math.Min(4000, details.Length));
            command.Parameters.Add(new SqlParameter("extraDetails", details));

            command.Parameters.Add(new SqlParameter("statusType", m_type == BackupType.Volume ? 0 : 2));
            
            GenericClient.ExecuteNonQuery(command);
        }

        /// <summary>
        /// This updates the backup status with the failure
        /// This is very similar to the UpdateBackupStatus, but simply adds the details file 
        /// (which wouldn't necessarily be in the BackupLogEntry object) into the details. 
        /// </summary>
        protected void UpdateBackupStatusWithFailure()
        {
            // Same target row as UpdateBackupStatus, but with '=' against the latest completeTime.
            // If no row exists for this params id and type, nothing is updated.
            String update = "UPDATE backupStatus SET result = 0, logFile = @extraDetails " +
                             @" WHERE statusType = @statusType AND backupParamsId = @backupParamsId AND " +
                             @" completeTime = (SELECT MAX(completeTime) FROM backupStatus " +
                             @" WHERE statusType = @statusType AND backupParamsId = @backupParamsId)";


            int backupParamsId;
            // Parameters are null when the failure happened before they were loaded, so the id is
            // looked up by agent.
            if (m_parameters == null)
            {
                backupParamsId = BackupUtilities.GetBackupParamsId(m_agentGuid);
            }
            else
            {
                backupParamsId = m_parameters.Id;
            }

            SqlCommand command = new SqlCommand(update);
            
            command.Parameters.Add(new SqlParameter("backupParamsId", backupParamsId));
            
            String details = m_logEntry.DetailsText;
            details = details.Substring(0, Math.Min(4000, details.Length));
            command.Parameters.Add(new SqlParameter("extraDetails", details));

            command.Parameters.Add(new SqlParameter("statusType", m_type == BackupType.Volume ? 0 : 2));
            
            GenericClient.ExecuteNonQuery(command);
        }

        /// <summary>
        /// This carries out the scripts per the successful backup
        /// along with the success alert
        /// If it's a full / synthetic full, it handles that along with the script remotely
        /// and the offsite transfer of the backup
        /// </summary>
        protected void ProcessSuccessfulBackup()
        {
            // Go in order of emails

            BackupSuccessfulAlert incrDiffEmail = new BackupSuccessfulAlert(m_agentGuid, m_type); 
            // Sent for every backup type that reaches here; fulls and synthetic fulls also get the
            // full-backup alert below.
            incrDiffEmail.Save();


            if ((m_fullOrPartial == BackupFullOrPartial.Full) || (m_fullOrPartial == BackupFullOrPartial.SyntheticFull))
            {
                // This is the case both for failed synthetic fulls and successful fulls
                FullBackupSuccessfulAlert fullEmail = new FullBackupSuccessfulAlert(m_agentGuid, m_type);
                fullEmail.Save();

                // Schedule the cleanup script to run
                ScheduleCleanupScript();


                if (m_fullOrPartial == BackupFullOrPartial.SyntheticFull)
                {
                    String tibIdPath = Path.Combine(AuditDirectory, "tibId.bin");
                    if (!File.Exists(tibIdPath))
                    {
                        // Without the tibId file, no offsite copy is queued. Only a temporary
                        // error record, kept for six months, marks the case.
                        TempData.InsertTempData("BUDR-Error", String.Format("No tibId for machine: {0}", m_agentGuid), DateTime.Now.AddMonths(6));
                    }
                    else
                    {
                        // Must come after the cleanup so we get the "new" name, not the old one
                        String latestBackupSet = BackupUtilities.GetLatestBackupSetFolderName(m_agentGuid, m_type);

                        // Move the tibId.bin to a name specific to the latest backup set
                        String newTibId = Path.Combine(AuditDirectory, "tibId-" + latestBackupSet + ".bin");
                        // File.Move throws if a file for this set name already exists.
                        File.Move(tibIdPath, newTibId);

                        // We must queue the offsite backup of the synthetic full to the new backup set directory
                        Dictionary<String, String> serversAndClientsToSyncWith;
                        BackupUtilities.GetOffsiteServersAndClients(m_agentGuid, m_type, out serversAndClientsToSyncWith);


                        foreach (KeyValuePair<String, String> serverInfo in serversAndClientsToSyncWith)
                        {

                            String client = serverInfo.Key;
                            String server = serverInfo.Value;


                            List<String> backupFiles = new List<string>();


                            String remoteImageLocation = BackupUtilities.GetOffsiteRelativeBackupSetPath(client, m_agentGuid, m_type);
                            remoteImageLocation = Path.Combine(remoteImageLocation, latestBackupSet);

                            String backupFormat = BackupUtilities.GetBackupFileNameFormat(m_type);

                            // Worked example: m_lastTibIndex 1 gives the single file formatted
                            // with an empty index. m_lastTibIndex 4 gives files 1, 2 and 3; the
                            // loop stops before the highest index. Index numbers are formatted
                            // with the invariant culture.
                            if (m_lastTibIndex == 1)
                            {
                                String backupFile = String.Format(backupFormat, String.Empty);
                                backupFiles.Add(Path.Combine(remoteImageLocation, backupFile));
                            }
                            else
                            {
                                for (int i = 1; i < m_lastTibIndex; i++)
                                {
                                    String backupFile = String.Format(CultureInfo.InvariantCulture, backupFormat, i);
                                    backupFiles.Add(Path.Combine(remoteImageLocation, backupFile));
                                }

                            }

                            List<String> validBackupSetFolders = BackupUtilities.GetValidBackupSets(m_agentGuid);

                            String missingContentsPath = BackupUtilities.getMissingOffsiteContentsPathFromDirectoryPath(client, m_agentGuid);

                            String[] serverAndClient = new String[] { server, client };

                            foreach (String machineGuid in serverAndClient)
                            {
                                // The second argument is true only for the server machine of the
                                // pair.
                                AddToIgnoreListScript script = new AddToIgnoreListScript(machineGuid, machineGuid == server, null, backupFiles, m_agentGuid, validBackupSetFolders, missingContentsPath);
                                script.CreateScript();
                                script.ScheduleOn(machineGuid);
                            }



                            // Update the offsiteSyntheticFullQueue with the tibId.bin path
                            String relativeTibIdPath = "..\\..\\UserProfiles\\" + m_agentGuid + "\\Audit\\tibId-" + latestBackupSet + ".bin";

                            String update = @"UPDATE offsiteSyntheticFullQueue SET tibIdPath = @tibIdPath
                                         WHERE serverAgentGuid = @serverAgentGuid 
                                         AND clientAgentGuid = @clientAgentGuid 
                                         AND backupClientAgentGuid = @backupClientAgentGuid 
                                         AND newSetName = @syntheticFullBackupSetName";

                            GenericClient.ExecuteNonQuery(new SqlCommand(update)
                         {Parameters = {
                                new SqlParameter("serverAgentGuid", server),
                                new SqlParameter("clientAgentGuid", client),
                                new SqlParameter("backupClientAgentGuid", m_agentGuid),
                                new SqlParameter("syntheticFullBackupSetName", latestBackupSet),
                                new SqlParameter("tibIdPath", relativeTibIdPath)
                         }});

                            // Called once per server, after that server's queue row has its tibId
                            // path.
                            BackupUtilities.ScheduleOffsiteSyntheticFullIfNecessary(server);
                        }
                    }

                }

            }
            else if ((m_fullOrPartial == BackupFullOrPartial.Differential) && (m_parameters.IncrementalOrDifferential == BackupPartialType.LastDifferential))
            {
                // we have to prep for the next incremental backup
                try
                {
                    DifferentialCleanupPrep backupCleanupScript = new DifferentialCleanupPrep(m_agentGuid, m_type, m_parameters, m_lastTibIndex);

                    // We can't do this if we haven't already recorded the script Id

                    if (m_parameters.DifferentialCleanupScriptId > 0)
                    {
                        // Reusing the recorded id keeps one cleanup-prep script per agent rather
                        // than creating a new one each differential.
                        backupCleanupScript.Id = m_parameters.DifferentialCleanupScriptId;
                    }

                    backupCleanupScript.CreateScript();


                    // The column depends on type: diffCleanId for volume and diffFldrId for folder
                    // backups.
                    String update = "UPDATE backupParams SET " + (m_type == BackupType.Volume ? "diffCleanId" : "diffFldrId") + " = @cleanupScriptId" +
                                " WHERE agentGuid = @agentGuid";

                    GenericClient.ExecuteNonQuery(new SqlCommand(update)
                    {Parameters = {
                            new SqlParameter("agentGuid", m_agentGuid),
                            new SqlParameter("cleanupScriptId", backupCleanupScript.Id)
                    }});
                }
                catch (Exception e)
                {
                    // we catch this up here to allow the rest of the post analysis to complete.
                    // It does not warrant a 'Failure' result
                    m_logEntry.AddDetailsText(e.Message);
                }

                try
                {
                    // Schedule cleanup
                    DifferentialCleanup diffCleanup = new DifferentialCleanup(m_agentGuid, m_type, m_parameters);
                    diffCleanup.CreateScript();
                    diffCleanup.ScheduleOn(m_agentGuid);
                }
                catch (Exception e)
                {
                    // we catch this up here to allow the rest of the post analysis to complete.
                    // It does not warrant a 'Failure' result
                    m_logEntry.AddDetailsText(e.Message);
                }
            }

            // AutoVerify also turns off synthetic-full handling in CreateFromBackupLog and the
            // post script on success.
            if (m_parameters.AutoVerify)
            {
                // Schedule the verification of the backup
                ClassicScheduler.ScheduleScript((long)((m_type == BackupType.Volume) ? BackupScriptIds.VerifyVolumeBackup : BackupScriptIds.VerifyFolderBackup), m_agentGuid, DateTime.Now);
            }
        }


        /// <summary>
        /// This tells the client to delete backup sets as per the backup clients parameters
        /// </summary>
        protected void ScheduleCleanupScript()
        {
            ScheduleCleanupScript(null);
        }

        protected void ScheduleCleanupScript(String additionalSetToDelete)
        {
            List<String> backupSetsToDelete = BackupUtilities.DetermineWhichBackupSetsToDelete(m_agentGuid, m_type, m_parameters);
            if (!String.IsNullOrEmpty(additionalSetToDelete))
            {
                // The set from a failed full is added to the list built from the retention rules.
                // The list returned by DetermineWhichBackupSetsToDelete is changed in place.
                backupSetsToDelete.Add(additionalSetToDelete);
            }

            // No script is scheduled when there is nothing to delete.
            if (backupSetsToDelete.Count > 0)
            {
                BackupCleanup script = new BackupCleanup(m_agentGuid, m_type, m_parameters, backupSetsToDelete);
                script.CreateScript();
                script.ScheduleOn(m_agentGuid);
            }
        }

        /// <summary>
        /// Cleanup necessary in the event of failed full/incremental/differential backup
        /// </summary>
        protected void CleanupAfterFailure()
        {
            // We need to cleanup messages located on the of the drive which are now unusable if this is an incremental or differential
            if (m_fullOrPartial == BackupFullOrPartial.Differential && m_parameters.IncrementalOrDifferential == BackupPartialType.LastDifferential)
            {
                try
                {
                    RestoreLastDifferentialScript script = new RestoreLastDifferentialScript(m_agentGuid, m_type, m_parameters);

                    script.CreateScript();
                    script.ScheduleOn(m_agentGuid);
                }
                catch (Exception e)
                {
                    // we catch this up here to allow the rest of the post analysis to complete.
                    // It does not warrant a 'Failure' result
                    m_logEntry.AddDetailsText(e.Message);
                }
            }


            if ((m_fullOrPartial == BackupFullOrPartial.Full) || (m_fullOrPartial == BackupFullOrPartial.SyntheticFull))
            {

                // We need to remove the database entry of the full backup
                // Getting the backupset name needs to occur before the volume is deleted, for offsite cleanup to have a chance at success

                String getName = "SELECT volFldrName FROM backupVol WHERE agentGuid = @agentGuid AND bakType = @bakType AND fullBakIndex = 1";


                SqlCommand cmd = new SqlCommand(getName);
                cmd.Parameters.Add(new SqlParameter("agentGuid", m_agentGuid));
                // bakType is 0 for volume and 1 for folder in backupVol.
                cmd.Parameters.Add(new SqlParameter("bakType", m_type == BackupType.Volume ? 0 : 1));
                String failedBackupSet = Convert.ToString(GenericClient.ExecuteScalar(cmd));

                // Must come after the name lookup above, since it removes the backupVol row being
                // read.
                CleanupLastBackupVolume();

                // We need to remove backup sets until there is only one left
                // We have to determine the detection on this instead of querying backupStatus
                // because the order that this thread is executing in matters with respect to the older thread
                // so querying for a difference in the statuses wouldn't work;
                //  we need to query for the difference in numbers between sets being deleted
                getName = @"	SELECT
								ISNULL(MIN(fullBakIndex), 0)
							FROM
								backupStatus bs
									INNER JOIN
								backupParams bp ON
									bs.backupParamsId = bp.backupParamsId
							WHERE 
								bs.statusType = @statusType
									AND
								bs.result = 1
									AND
								bp.agentGuid = @agentGuid";

                cmd = new SqlCommand(getName);
                cmd.Parameters.Add(new SqlParameter("statusType", m_type == BackupType.Volume ? 0 : 2));
                cmd.Parameters.Add(new SqlParameter("agentGuid", m_agentGuid));

                // Loops until the lowest successful set index is 1, or 0 when no successful rows
                // remain (ISNULL). Each call must remove rows, or the loop never ends. GenericClient
                // detaches the parameters after each call, so they are added again for the next one.
                while (Convert.ToInt32(GenericClient.ExecuteScalar(cmd)) > 1)
                {
                    CleanupLastBackupVolumeStatus();
                    cmd.Parameters.Add(new SqlParameter("statusType", m_type == BackupType.Volume ? 0 : 2));
                    cmd.Parameters.Add(new SqlParameter("agentGuid", m_agentGuid));
                }


                // Need to have this after the backup status set cleanup or it will not have an effect
                // given that we do not want to delete the set only if that will result in a failed backup
                // ie when we have no other successful backup sets
                ScheduleCleanupScript(failedBackupSet);

                if (m_fullOrPartial == BackupFullOrPartial.SyntheticFull)
                {

                    // We need to erase the entry from offsiteSyntheticFullQueue if this was a synthetic full,
                    // in the event that we haven't already proceeded to transfer this otherwise non-existing partial backupset
                    // We read the entries before deleting them, so that the offsite machines can be told to ignore the set
                    getName = @"SELECT CONVERT(varchar(26), serverAgentGuid) AS serverAgentGuid, 
							CONVERT(varchar(26), clientAgentGuid) AS clientAgentGuid 
							FROM offsiteSyntheticFullQueue WHERE 
							backupClientAgentGuid = @agentGuid AND 
							newSetName = @failedBackupSet";


                    cmd = new SqlCommand(getName);
                    cmd.Parameters.Add(new SqlParameter("agentGuid", m_agentGuid));
                    cmd.Parameters.Add(new SqlParameter("failedBackupSet", failedBackupSet));

                    String serverAgentGuid = null;
                    String clientAgentGuid = null;
                    DataTable resultTable = GenericClient.ExecuteDataTable(cmd);
                    // Only the first row is read for the presence check, so both ids stay null
                    // only when the query returned no rows.
                    if (resultTable.Rows.Count > 0)
                    {
                        serverAgentGuid = Convert.ToString(resultTable.Rows[0]["serverAgentGuid"]);
                        clientAgentGuid = Convert.ToString(resultTable.Rows[0]["clientAgentGuid"]);
                    }
                    
                    if ((serverAgentGuid != null) && (clientAgentGuid != null))
                    {

                        String deleteUpdate = @"DELETE FROM offsiteSyntheticFullQueue WHERE 
								backupClientAgentGuid = @agentGuid AND 
								newSetName = @failedBackupSet";

                        cmd = new SqlCommand(deleteUpdate);
                        cmd.Parameters.Add(new SqlParameter("agentGuid", m_agentGuid));
                        cmd.Parameters.Add(new SqlParameter("failedBackupSet", failedBackupSet));

                        // The queue rows are deleted before the ignore scripts are scheduled; the
                        // loop below works from resultTable, which was read before the delete.
                        GenericClient.ExecuteNonQuery(cmd);

                        List<String> validBackupSetFolders = BackupUtilities.GetValidBackupSets(m_agentGuid);



                        for (int i = 0; i < resultTable.Rows.Count; i++)
                        {

                            serverAgentGuid = Convert.ToString(resultTable.Rows[i]["serverAgentGuid"]);
                            clientAgentGuid = Convert.ToString(resultTable.Rows[i]["clientAgentGuid"]);

                            String missingContentsPath = BackupUtilities.getMissingOffsiteContentsPathFromDirectoryPath(clientAgentGuid, m_agentGuid);
                            String[] serverAndClient = new String[] { serverAgentGuid, clientAgentGuid };

                            foreach (String machineGuid in serverAndClient)
                            {
                                AddToIgnoreListScript script = new AddToIgnoreListScript(machineGuid, machineGuid == serverAgentGuid, null, null, m_agentGuid, validBackupSetFolders, missingContentsPath);
                                script.CreateScript();
                                script.ScheduleOn(machineGuid);
                            }
                        }
                    }

                }
            }


        }

        /// <summary>
        /// Inserts the data for the nightly report  & selfservice resolution tab
        /// </summary>
        protected void InsertBackupLog()
        {
            String eventInfo;

            // On success, any details text is appended as a warning. On failure, the entry text
            // and then the details are appended.
            if (Succeeded)
            {
                eventInfo = Xlate.Translate("Backup completed successfully");
                String detailsText = m_logEntry.DetailsText;
                if (!String.IsNullOrEmpty(detailsText))
                {
                    eventInfo += " - " + Xlate.Translate("WARNING") + ": " + detailsText;
                }
            }
            else
            {
                eventInfo = Xlate.Translate("Backup failed");
                if (!String.IsNullOrEmpty(m_logEntry.EntryText))
                {
                    eventInfo += " - " + m_logEntry.EntryText;
                }
                String detailsText = m_logEntry.DetailsText;
                if (!String.IsNullOrEmpty(detailsText))
                {
                    eventInfo += " - " + detailsText;
                }
            }

            // The description is cut to 1000 characters.
            eventInfo = eventInfo.Substring(0, Math.Min(1000, eventInfo.Length));

            String cmdText = "INSERT INTO backupLog (agentGuid,eventTime,description,durationSec,statusType,result,imageSize) " +
                              " VALUES (@agentGuid,@eventTime,@description,@durationSec,@backupLogType,@backupResult,@imageSize)";

            BackupLogType logTypeToInsert = BackupUtilities.DetermineLogType(m_type, m_fullOrPartial, m_logEntry.Status);

            // Times never read, for example after an early failure, default to now. The duration
            // is then close to 0 seconds instead of using DateTime.MinValue.
            if (m_startTime == DateTime.MinValue)
            {
                m_startTime = DateTime.Now;
            }
            if (m_completeTime == DateTime.MinValue)
            {
                m_completeTime = DateTime.Now;
            }

            SqlCommand cmd = new SqlCommand(cmdText);
            cmd.Parameters.Add(new SqlParameter("agentGuid", m_agentGuid));
            cmd.Parameters.Add(new SqlParameter("eventTime", m_completeTime));
            cmd.Parameters.Add(new SqlParameter("description", eventInfo));
            cmd.Parameters.Add(new SqlParameter("durationSec", (m_completeTime - m_startTime).TotalSeconds));
            cmd.Parameters.Add(new SqlParameter("backupLogType", logTypeToInsert));
            cmd.Parameters.Add(new SqlParameter("backupResult", Succeeded ? 1 : 0));
            cmd.Parameters.Add(new SqlParameter("imageSize", m_spaceTaken));

            GenericClient.ExecuteNonQuery(cmd);
        }


        /// <summary>
        /// Prevent incremental/differentials from occurring immediately after the completion of full.
        /// We must do this because a buildup of changes by the time synthetic fulls occur across 9-10 tibs will
        /// result in a prohibitive amount of server load.
        /// </summary>
        protected void EnsureNextIncrementalSpacing()
        {
            EnsureNextIncrementalSpacing(BackupScriptIds.FullVolumeBackup, BackupScriptIds.BackupVolumeImage);
            EnsureNextIncrementalSpacing(BackupScriptIds.FullFolderBackup, BackupScriptIds.BackupFolderImage);
        }

        private void EnsureNextIncrementalSpacing(BackupScriptIds fullScriptId, BackupScriptIds incrementalScriptId)
        {
            // Seconds the incremental is placed after the full.
            const int spacing = 10;

            // First we determine if we need to abide by the additional spacing

            String selectSql = @"
					SELECT
						COUNT(i.execPeriod)
					FROM
						scriptAssignment f
							INNER JOIN
						scriptAssignment i ON
							f.agentGuid = i.agentGuid
								AND
							f.scriptId = @fullScriptId
								AND
							i.scriptId = @incrementalScriptId
					WHERE
						f.agentGuid = @agentGuid
							AND
						(i.execScriptTime <= f.execScriptTime)
							AND
						(DATEADD(second, i.execPeriod / 2, i.execScriptTime) > f.execScriptTime)";

             // Counts incremental assignments due at or before the full and within half an
             // incremental period of it. Example: a 3600 s incremental due 02:00 and a full due
             // 02:20 give 02:00 + 1800 s = 02:30, later than 02:20, so the check matches.
             bool modifyNextIncr = Convert.ToInt32(
                GenericClient.ExecuteScalar(new SqlCommand(selectSql)
				{Parameters = {
						new SqlParameter("agentGuid", m_agentGuid),
						new SqlParameter("fullScriptId", (int)fullScriptId),
						new SqlParameter("incrementalScriptId", (int)incrementalScriptId)
				}})
             ) > 0;


            if (modifyNextIncr)
            {
                // if so, we update its repeat time
                String updateSql = @"UPDATE scriptAssignment SET execScriptTime = 
				 (SELECT DATEADD(SECOND, " + spacing + @", execScriptTime) FROM scriptAssignment 
				 WHERE scriptId = @fullScriptId AND agentGuid = @agentGuid) 
				 WHERE scriptId = @incrementalScriptId AND agentGuid = @agentGuid";

                GenericClient.ExecuteNonQuery(new SqlCommand(updateSql)
				{Parameters = {
						  new SqlParameter("agentGuid", m_agentGuid),
						  new SqlParameter("fullScriptId", (int)fullScriptId),
						  new SqlParameter("incrementalScriptId", (int)incrementalScriptId)
				}});
            }
        }

        /// <summary>
        /// This schedules the post-backup volume script if it's applicable
        /// Obviously the machine changes state after the schedule occurs, so we need to test for success first
        /// </summary>
        protected void SchedulePostScript()
        {
            // only applicable for Volume Backups

            if (m_type != BackupType.Volume)
            {
                return;
            }

            if (m_parameters == null)
            {
                return;
            }

            if (m_parameters.PostScriptId == 0)
            {
                return;
            }


            bool runScript = false;

            if (Succeeded)
            {
                // On success, AutoVerify suppresses the post script. On failure, the condition
                // alone decides.
                runScript = !m_parameters.AutoVerify && ((m_parameters.PostScriptCondition == BackupPostScriptCondition.SuccessOrFailure) ||
                                  (m_parameters.PostScriptCondition == BackupPostScriptCondition.Success));
            }
            else
            {
                runScript = ((m_parameters.PostScriptCondition == BackupPostScriptCondition.SuccessOrFailure) ||
                                  (m_parameters.PostScriptCondition == BackupPostScriptCondition.Failure));
            }

            if (runScript)
            {
                ClassicScheduler.ScheduleScript(m_parameters.PostScriptId, m_agentGuid, DateTime.Now);
            }
        }


        /// <summary>
        /// This determines if the backup client is mis-scheduled to run the backup as an incremental
        /// immediately after a full backup. Our workflow does not support this case particularly efficiently,
        /// in the case of our checks, and hence this must handle the problem.
        /// </summary>
        protected void RescheduleForceFullIfNecessary()
        {
            // Only scheduled fulls are checked.
            if (m_fullOrPartial != BackupFullOrPartial.Full)
            {
                return;
            }

            // Minutes from the latest force-full run to the latest full run. With no matching
            // rows, the scalar is null and nothing is rescheduled.
            String checkSql = "SELECT DATEDIFF(minute, f.lastExecTime, b.lastExecTime) FROM " +
                              " scriptStatus f, scriptStatus b " +
                              " WHERE f.agentGuid = @agentGuid AND f.scriptId = @forceScriptId AND " +
                              @"f.lastExecTime = (SELECT MAX(lastExecTime) FROM scriptStatus WHERE agentGuid = @agentGuid AND scriptId = @forceScriptId) AND " +
                              " b.agentGuid = @agentGuid AND b.scriptId = @fullScriptId AND " +
                              @"b.lastExecTime = (SELECT MAX(lastExecTime) FROM scriptStatus WHERE agentGuid = @agentGuid AND scriptId = @fullScriptId)";

            object result = GenericClient.ExecuteScalar(new SqlCommand(checkSql)
			{Parameters = {
					  new SqlParameter("agentGuid", m_agentGuid),
					  new SqlParameter("forceScriptId", (m_type == BackupType.Volume) ? (int) BackupScriptIds.ForceFullVolumeBackup : (int) BackupScriptIds.ForceFullFolderBackup),
					  new SqlParameter("fullScriptId", (m_type == BackupType.Volume) ? (int) BackupScriptIds.FullVolumeBackup : (int) BackupScriptIds.FullFolderBackup)
			}});

            // Example: a force-full at 01:00 and a full at 01:15 give 15, so the next backup is
            // scheduled as full. Negative values, from a full run before the force-full, also
            // pass.
            if ((result != null) && (result is int) && ((int)result < 20))
            {
                BackupUtilities.ScheduleNextAgentBackupAsFull(m_agentGuid, m_type);
            }

        }

        /// <summary>
        /// Index is 1 for a file without digits and 0 when the digits could not be parsed.
        /// </summary>
        protected struct TibInfo
        {
            public String FileName;
            public int Index;
            public long FileSize;
        }

        /// <summary>
        /// The total size of the tibs written by the backup
        /// </summary>
        protected long m_spaceTaken;

        protected static readonly String c_noLogFile = Xlate.Translate("No log file was collected for this backup event. It is likely that the Acronis process crashed.");
        protected static readonly String c_failedToParseBackup = Xlate.Translate("There was an error parsing the backup log for this machine.");
        protected static readonly String c_encounteredFailureParsing = Xlate.Translate("There was an error parsing additional backup results for this machine.");

        protected static readonly String c_failedToFindIndexNumber = Xlate.Translate("Unable to find the archive index. Assuming archive index is the same as the file index.");
        protected static readonly String c_acronisError = Xlate.Translate("Acronis encountered an error during the backup process.");
        protected static readonly String c_unknownError = Xlate.Translate("An unknown error occurred.");


    }
}
