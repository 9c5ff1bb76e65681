/*
 * Static helpers that read and update backup records in SQL Server through GenericClient. They
 * answer whether an agent has rows in backupParams, offsiteSrvr or offsiteClient, find TIB archive
 * indices and backup-set folder names, and schedule full and synthetic full backups. Volume and
 * folder work is told apart by column values: bakType 0/1 in backupVol and statusType 0/2 in
 * backupStatus. DetermineWhichBackupSetsToDelete is the main cleanup path. It trims backupVol and
 * backupStatus to the configured count, logs sets held back for offsite synthetic fulls, then
 * checks an audit directory listing against the remaining rows and deletes queue and
 * offsiteContents rows that no longer have a matching set. ProcessSyntheticFullMessages turns
 * flags in a JSON prep log into backupLog rows or a failed log entry.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using Pridavex.SB.VSAInterop.Agent;
using Pridavex.SB.VSAInterop.DB;
using Pridavex.SB.VSAInterop.HelperApp;
using Pridavex.SB.VSAInterop.Scheduler;
using Pridavex.Utility.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BudrLib
{
    /// <summary>
    /// Holds no fields; all state lives in the database tables the queries read and write, so every
    /// method stands alone and can be called in any order.
    /// </summary>
    public class BackupUtilities
    {

        #region Determine Backup Params

        /// <summary>
        /// Returns true when backupParams holds at least one row for the agent. A null agent
        /// returns false before any query runs, and COUNT(*) gives 0 when no row matches.
        /// </summary>
        public static bool IsBackupLicensedForThisMachine(String agentGuid)
        {
            if(agentGuid == null)
                return false;

            String cmd =
                @"SELECT COUNT(*) FROM backupParams " +
                @" WHERE agentGuid = @agentGuid";

            return (Convert.ToInt32(GenericClient.ExecuteScalar(
                new SqlCommand(cmd)
                {
                    Parameters = { new SqlParameter("agentGuid", agentGuid)}
                })) > 0);
        }

        /// <summary>
        /// Same count-and-compare pattern as IsBackupLicensedForThisMachine, run against
        /// offsiteSrvr: true when at least one row carries the agent, false for a null agent.
        /// </summary>
        public static bool IsOffsiteServer(String agentGuid)
        {
            if (agentGuid == null)
                return false;

            String cmd =
                "SELECT COUNT(*) FROM offsiteSrvr " +
                " WHERE agentGuid = @agentGuid";

            return (Convert.ToInt32(GenericClient.ExecuteScalar(
                new SqlCommand(cmd)
                {
                    Parameters = { new SqlParameter("agentGuid", agentGuid) }
                })) > 0);
        }

        /// <summary>
        /// Counts rows in offsiteClient rather than any table with a local-server name, so the
        /// result is true exactly when the agent has an offsiteClient row.
        /// </summary>
        public static bool IsLocalServer(String agentGuid)
        {
            if (agentGuid == null)
                return false;

            String cmd =
                "SELECT COUNT(*) FROM offsiteClient " +
                " WHERE agentGuid = @agentGuid";

            return (Convert.ToInt32(GenericClient.ExecuteScalar(
                new SqlCommand(cmd)
                {
                    Parameters = { new SqlParameter("agentGuid", agentGuid) }
                })) > 0);
        }

        /// <summary>
        /// Any type other than Volume maps to the folder name. These two names also serve as the
        /// path suffixes that the offsite relative-path helpers match with EndsWith.
        /// </summary>
        public static String GetBackupSetSubDirectory(BackupType type)
        {
            return (type == BackupType.Volume) ? "VolBackup" : "FldrBackup";
        }

        /// <summary>
        /// Returns a String.Format pattern whose {0} takes the archive index, e.g. formatting the
        /// Volume pattern with 3 gives "volBackup3.tib".
        /// </summary>
        public static String GetBackupFileNameFormat(BackupType type)
        {
            return (type == BackupType.Volume) ? "volBackup{0}.tib" : "folderBackup{0}.tib";
        }

        #endregion

        #region Determing TIB Indicies
        
        /// <summary>
        /// Despite the name, this takes the MIN archive index within the newest full chain, so it
        /// yields the index of the full itself rather than of the latest file.
        /// </summary>
        public static int GetLastFullTibIndex(int backupParamsId, BackupType type)
        {            
            return GetFirstOrLatestTibIndex("MIN", backupParamsId, type);
        }

        /// <summary>
        /// Takes the MAX archive index of the same chain, i.e. the newest successful file since the
        /// most recent chain start.
        /// </summary>
        public static int GetLatestTibIndex(int backupParamsId, BackupType type)
        {
            return GetFirstOrLatestTibIndex("MAX", backupParamsId, type);
        }

        /// <summary>
        /// minOrMax is concatenated straight into the SQL, so only the aggregate names "MIN" and
        /// "MAX" passed by the two callers above belong here.
        /// </summary>
        private static int GetFirstOrLatestTibIndex(string minOrMax, int backupParamsId, BackupType type)
        {
            int result = 0;
            // Limits rows to the current chain: successful (ISNULL(result,0)=1), fullBakIndex 1,
            // with an archive index and the right statusType, started at or after the newest such
            // row whose backupIndex is 1. Example: chain starts at 10:00 and 14:00 leave only rows
            // from 14:00 on.
            String cmd =
                @"SELECT " + minOrMax + "(archiveIndex) AS minmaxArchiveIndex FROM backupStatus WHERE backupParamsId = @backupParamsId " +
				@"				  AND fullBakIndex=1 AND ISNULL(result, 0) = 1 AND archiveIndex IS NOT NULL AND statusType = @statusType
								  AND startTime >= (SELECT MAX(startTime) FROM backupStatus WHERE backupParamsId = @backupParamsId AND backupIndex = 1 
												AND fullBakIndex=1 AND ISNULL(result, 0) = 1 AND archiveIndex IS NOT NULL AND statusType = @statusType)";

            // statusType here is 0 for Volume and 2 for anything else, unlike the 0/1 bakType used
            // against backupVol.
            object archiveIndex = GenericClient.ExecuteScalar(
                new SqlCommand(cmd)
                {
                    Parameters = 
                    {
                        new SqlParameter("backupParamsId", backupParamsId),
                        new SqlParameter("statusType", (type == BackupType.Volume) ? 0 : 2)
                    }
                });
            // A null scalar converts to 0. A DBNull, which an aggregate over no rows produces,
            // makes Convert.ToInt32 throw; that is rethrown as BackupException naming the raw
            // value.
            try
            {
                result = Convert.ToInt32(archiveIndex);
            }
            catch(Exception)
            {
                throw new BackupException(String.Format("Failed to parse archive index: {0}", archiveIndex));
            }

            return result;
        }

        /// <summary>
        /// Adds one to the chain's lowest index, e.g. a full at archive index 5 gives 6 for the
        /// first differential.
        /// </summary>
        public static int GetFirstDifferentialTibIndex(int backupParamsId, BackupType type)
        {
            return GetLastFullTibIndex(backupParamsId, type) + 1;
        }

        #endregion

        #region Determining Name of Backup Sets

        /// <summary>
        /// Index 1 is the newest set, because CreateNewVolBackup shifts existing sets up and
        /// inserts each new one at fullBakIndex 1.
        /// </summary>
        public static String GetLatestBackupSetFolderName(String agentGuid, BackupType type)
        {
            return GetBackupSetFolderName(agentGuid, type, 1);
        }

        /// <summary>
        /// Convert.ToString turns a missing row (null or DBNull) into an empty string, so callers
        /// get "" rather than null when the agent has no set at that index.
        /// </summary>
        protected static String GetBackupSetFolderName(String agentGuid, BackupType type, int fullBakIndex)
        {
            String setName = null;

            String cmd =
                    @"SELECT volFldrName FROM backupVol WHERE bakType = @bakType AND fullBakIndex=@fullBakIndex AND agentGuid=@agentGuid";

            setName = Convert.ToString(GenericClient.ExecuteScalar(
                new SqlCommand(cmd)
                {
                    Parameters = 
                    {                        
                        // Find the full backup set for that agent
                        new SqlParameter("agentGuid", agentGuid),
                        new SqlParameter("fullBakIndex", fullBakIndex),
                        new SqlParameter("bakType", type == BackupType.Volume ? 0 : 1)
                    }
                }));

            return setName;
        }

        #endregion

        /// <summary>
        /// Takes MIN(completeTime) over every backupStatus row of the type, whatever its result. A
        /// null scalar converts to DateTime.MinValue. A DBNull from an empty table makes
        /// Convert.ToDateTime throw.
        /// </summary>
        public static DateTime GetOldestTibCompleteTime(int backupParamsId, BackupType type)
        {
            DateTime time = DateTime.MinValue;

            string cmd = "SELECT MIN(completeTime) AS minCompleteTime FROM backupStatus WHERE backupParamsId = @backupParamsId AND statusType = @statusType";

            time = Convert.ToDateTime(GenericClient.ExecuteScalar(
                new SqlCommand(cmd)
                {
                    Parameters = 
                    {
                        new SqlParameter("backupParamsId", backupParamsId),
                        new SqlParameter("statusType", type == BackupType.Volume ? 0 : 2)
                    }
                }));

            return time;
        }

        #region Reporting
        /// <summary>
        /// Picks the volume or folder branch, then maps the run kind. SyntheticFull, Full and
        /// Incremental have their own log types, and every other kind falls through to
        /// Differential. A Full whose status says an incremental or differential ran as full is
        /// logged as PartialRanAsFull. Each branch assigns, so Informational is never returned.
        /// </summary>
        public static BackupLogType DetermineLogType(BackupType type, BackupFullOrPartial fullOrPartial, BackupStatus status)
        {
            BackupLogType logType = BackupLogType.Informational;
            if(type == BackupType.Volume)
            {
                if (fullOrPartial == BackupFullOrPartial.SyntheticFull)
                    logType = BackupLogType.VolumeSyntheticFullBackup;
                else if (fullOrPartial == BackupFullOrPartial.Full)
                {
                    if (status == BackupStatus.SucceededButIncrementalRanAsFull ||
                        status == BackupStatus.SucceededButDifferentialRanAsFull)
                        logType = BackupLogType.VolumePartialRanAsFull;
                    else
                        logType = BackupLogType.VolumeFullBackup;
                }
                else if (fullOrPartial == BackupFullOrPartial.Incremental)
                    logType = BackupLogType.VolumeIncrementalBackup;
                else
                    logType = BackupLogType.VolumeDifferentialBackup;
            }
            else
            {
                if (fullOrPartial == BackupFullOrPartial.SyntheticFull)
                    logType = BackupLogType.FolderSyntheticFullBackup;
                else if (fullOrPartial == BackupFullOrPartial.Full)
                {
                    if (status == BackupStatus.SucceededButIncrementalRanAsFull ||
                        status == BackupStatus.SucceededButDifferentialRanAsFull)                        
                        logType = BackupLogType.FolderPartialRanAsFull;
                    else
                        logType = BackupLogType.FolderFullBackup;
                }
                else if (fullOrPartial == BackupFullOrPartial.Incremental)
                    logType = BackupLogType.FolderIncrementalBackup;
                else
                    logType = BackupLogType.FolderDifferentialBackup;
            }

            return logType;
        }
        #endregion

        #region Clean Up

        /// <summary>
        /// Cleanup runs in a fixed order: trim backupVol past the configured count while sparing
        /// sets queued for offsite synthetic fulls, log the spared sets, trim backupStatus, then
        /// read the audit directory listing. It returns the listed names that have no backupVol row
        /// of this type, and prunes the offsite queue and offsiteContents against the remaining
        /// sets. It returns an empty list when the limit is 0 or less, when the listing fails to
        /// parse, or when the listing is empty.
        /// </summary>
        public static List<String> DetermineWhichBackupSetsToDelete(String agentGuid, BackupType type, 
            BackupParameters parameters)
        {            
            int maxNumberOfBackups = -1;

            // The column is chosen by type, and ISNULL makes an unset count mean one set. When the
            // agent has no backupParams row, a null scalar converts to 0 and the method stops at
            // the unlimited check below.
            string cmd = @"SELECT ISNULL(" + ((type == BackupType.Volume) ? "fullBackupCnt" : "fullFldrCnt") + @", 1) AS maxNumberOfBackups " +
                @" FROM backupParams WHERE agentGuid = @agentGuid";

            SqlCommand selectCmd = new SqlCommand(cmd);
            selectCmd.Parameters.Add(new SqlParameter("agentGuid", agentGuid));

            maxNumberOfBackups = Convert.ToInt32(GenericClient.ExecuteScalar(selectCmd));

            // Don't delete anything if we have unlimited disk space.
            if(maxNumberOfBackups <= 0)
                return new List<String>(); 

            // If we have offsite contents that need a backup set removed, then don't remove that set until
            //  the synthetic full has been completed.  If the synthetic was triggered by removing sets, and the
            //  server still needs all the backup sets, then removing them, removes the chance of ever running the
            //  synthetic again.

            cmd = "SELECT oldSetName FROM offsiteSyntheticFullQueue WHERE backupClientAgentGuid = @agentGuid";
            // Gathers old set names still queued for this backup client's offsite synthetic fulls;
            // these are excluded from the backupVol delete.
            selectCmd = new SqlCommand(cmd);
            selectCmd.Parameters.Add(new SqlParameter("agentGuid", agentGuid));

            List<String> mustKeep = new List<string>();

            DataTable table = GenericClient.ExecuteDataTable(selectCmd);
            foreach(DataRow row in table.Rows)
            {
                string oldSetName = Convert.ToString(row["oldSetName"]);
                mustKeep.Add(oldSetName);
            }

            //delete old backup sets.
            cmd = @"DELETE FROM backupVol WHERE agentGuid = @agentGuid AND bakType = @bakType " +
                @" AND ISNULL(fullBakIndex, 100000) > @maxNumberOfBackups";

            // The DELETE drops rows whose fullBakIndex is above the limit, with a null index
            // counted as 100000 so it always qualifies. With a limit of 3, indices 4 and 5 go and
            // 1 to 3 stay.
            selectCmd = new SqlCommand();
            // Each kept name gets its own parameter, e.g. two names append " AND volFldrName NOT
            // IN (@keepSet0,@keepSet1)". The text is only assigned once it is complete, after the
            // parameters are added.
            if(mustKeep.Count > 0)
            {
                List<String> keepParameters = new List<string>();
                for (int i = 0; i < mustKeep.Count; i++)
                {
                    keepParameters.Add("@keepSet" + i);
                    selectCmd.Parameters.Add(new SqlParameter("keepSet" + i, mustKeep[i]));
                }

                cmd += " AND volFldrName NOT IN (" + String.Join(",", keepParameters.ToArray()) + ")";
            }

            selectCmd.CommandText = cmd;
            selectCmd.Parameters.Add(new SqlParameter("agentGuid", agentGuid));
            selectCmd.Parameters.Add(new SqlParameter("bakType", (type == BackupType.Volume) ? 0 : 1 ));    //0 = vol and 1 = folder.
            selectCmd.Parameters.Add(new SqlParameter("maxNumberOfBackups", maxNumberOfBackups));
            GenericClient.ExecuteNonQuery(selectCmd);

            // Find the backup sets that could not be deleted.
            cmd = @"SELECT volFldrName FROM backupVol WHERE agentGuid = @agentGuid AND bakType = @bakType " +
                @" AND ISNULL(fullBakIndex, 100000) > @maxNumberOfBackups";

            // Reruns the delete's filter without the NOT IN clause. Any row still over the limit
            // must therefore be one spared for an offsite synthetic full.
            selectCmd = new SqlCommand(cmd);
            selectCmd.Parameters.Add(new SqlParameter("agentGuid", agentGuid));
            selectCmd.Parameters.Add(new SqlParameter("bakType", (type == BackupType.Volume) ? 0 : 1));    //0 = vol and 1 = folder.
            selectCmd.Parameters.Add(new SqlParameter("maxNumberOfBackups", maxNumberOfBackups));

            List<String> remainingBackupSets = new List<string>();

            table = GenericClient.ExecuteDataTable(selectCmd);
            foreach (DataRow row in table.Rows)
            {
                remainingBackupSets.Add(Convert.ToString(row["volFldrName"]));
            }

            // Log the backup sets that are kept for the offsite server's synthetic full backups.
            if(remainingBackupSets.Count > 0)
            {
                // Lists every spared set in one message, which is cut to its first 1000 characters
                // before the insert. The row uses the database clock, with fixed statusType 14 and
                // result 3.
                String message = Xlate.Format("Could not delete the following backup sets as they are needed to " +
                "complete synthetic full backups on the offsite server: {0}", 
                String.Join(", ", remainingBackupSets.ToArray()));

                cmd = "INSERT INTO backupLog (agentGuid, eventTime, description, durationSec, statusType, result, imageSize) " +
                    " VALUES(@agentGuid, CURRENT_TIMESTAMP, @errorMessage, 0, 14, 3, 0)";

                selectCmd = new SqlCommand(cmd);
                selectCmd.Parameters.Add(new SqlParameter("agentGuid", agentGuid));
                selectCmd.Parameters.Add(new SqlParameter("errorMessage", message.Substring(0, Math.Min(1000, message.Length))));
                GenericClient.ExecuteNonQuery(selectCmd);
            }
            
            //delete unneeded info from backup status 
            cmd = @"DELETE FROM backupStatus WHERE backupParamsId = @backupParamsId AND statusType = @statusType AND " +
                @" ((ISNULL(fullBakIndex,100000) > @maxNumberOfBackups) OR " +
                @"  (fullBakIndex <= 0 AND completeTime < (SELECT MIN(completeTime) FROM backupStatus " + 
                                                "WHERE statusType = @statusType " +                             
                                                "  AND backupParamsId = @backupParamsId AND fullBakIndex > 0)))";

            // Deletes status rows over the limit, and rows with fullBakIndex 0 or less that
            // completed before the earliest completion among positive-index rows. With no
            // positive-index rows the subquery is NULL, so that second branch deletes nothing. It
            // uses parameters.Id, so the caller must pass the parameters that belong to agentGuid.
            selectCmd = new SqlCommand(cmd);
            selectCmd.Parameters.Add(new SqlParameter("backupParamsId", parameters.Id));
            selectCmd.Parameters.Add(new SqlParameter("statusType", (type == BackupType.Volume) ? 0 : 2));   //0 = Vol, 2 = Fldr
            selectCmd.Parameters.Add(new SqlParameter("maxNumberOfBackups", maxNumberOfBackups));
            GenericClient.ExecuteNonQuery(selectCmd);
            
            // Until we can change the script to report back remaining backup sets, lets read the directory.
            AgentPath path = new AgentPath(agentGuid);
            // The listing file sits in the agent's audit path, named volBackupDir.xml or
            // fldrBackupDir.xml by type.
            string directoryListFileName = Path.Combine(path.UserProfileAuditPath,
                                             ((type == BackupType.Volume) ? "volBackupDir.xml" : "fldrBackupDir.xml"));

            {
                // Determine which backups were deleted.
                List<String> deletedBackupSetNames = new List<string>();

                DirectoryListingParser directoryParser = null;
                // The database deletes above have already run when a parse failure returns here,
                // so that run reports no deleted names.
                try
                {
                    directoryParser = new DirectoryListingParser(directoryListFileName);
                }
                catch(DirectoryListingParserException)
                {
                    // If the directory listing did not parse, it means a backup is happening.

                    // We removed backup sets from the database, and intentionally left the
                    // backup sets themselves on the disk because a backup was using a directory listing
                    // from the past that did not reflect the deleted backup sets.  To avoid having a 
                    // situation where a backup is still using a backup set from the past, we left that 
                    // set on the disk while removing it from here.  So, we'll see the deleted set as an 
                    // unknown set here.  However, next time we do this listing, assuming the backup ended, 
                    // the unknown set will get removed as that backup did occur when backup removed it
                    // from the database.
                    return deletedBackupSetNames;
                }

                // Every entry except ".", ".." and readme.txt starts as a deletion candidate.
                // Matching against volFldrName below is an exact, case-sensitive string
                // comparison.
                foreach (DirectoryListing listing in directoryParser.DirectoryListings)
                {
                    if (listing.FileName == "." || listing.FileName == ".." ||
                        listing.FileName == "readme.txt")
                        continue;

                    deletedBackupSetNames.Add(listing.FileName);
                }

                // An empty listing returns early, which also skips the offsite queue and
                // offsiteContents cleanup that follows.
                if (deletedBackupSetNames.Count == 0)
                    return deletedBackupSetNames;

                //remove backup sets that are still here from the deleted list.
                cmd = "SELECT volFldrName FROM backupVol WHERE bakType = @bakType AND agentGuid = @agentGuid";
                // Reads the sets of this type that survived the deletes. Each one is struck from
                // the candidates and kept as a name for the filters below.
                selectCmd = new SqlCommand(cmd);
                selectCmd.Parameters.Add(new SqlParameter("agentGuid", agentGuid));
                selectCmd.Parameters.Add(new SqlParameter("bakType", (type == BackupType.Volume) ? 0 : 1)); //0 = vol and 1 = folder.

                List<String> backupSetNames = new List<string>();
                table = GenericClient.ExecuteDataTable(selectCmd);
                foreach (DataRow row in table.Rows)
                {
                    String backupSetName = Convert.ToString(row["volFldrName"]);
                    deletedBackupSetNames.Remove(backupSetName);
                    backupSetNames.Add(backupSetName);
                }

                // The @backupSet0..n parameters are created once and shared by both DELETE
                // statements, which are sent together in one batch.
                selectCmd = new SqlCommand();
                for (int i = 0; i < backupSetNames.Count; i++)
                {
                    selectCmd.Parameters.Add(new SqlParameter("backupSet" + i, backupSetNames[i]));
                }

                // Remove queued offsite synthetic fulls that do not have a backup set anymore
                cmd = "DELETE FROM offsiteSyntheticFullQueue WHERE backupClientAgentGuid = @agentGuid ";
                // With no surviving sets the NOT IN filter is left off, so every queue row for the
                // backup client is deleted. Example with two sets: " AND oldSetName NOT IN (
                // @backupSet0 ,  @backupSet1 ); ".
                if(backupSetNames.Count > 0)
                {
                    cmd += " AND oldSetName NOT IN (";
                    bool firstTime = true;
                    for (int i = 0; i < backupSetNames.Count; i++)
                    {
                        if(firstTime)
                        {
                            firstTime = false;
                        }
                        else
                        {
                            cmd += ", ";
                        }

                        cmd += " @backupSet" + i + " ";
                    }

                    cmd += "); ";
                }

                // Remove offsiteContents that do not have a corresponding backup set on the client side
                cmd += "DELETE FROM offsiteContents WHERE backupClientAgentGuid = @agentGuid ";
                // Each set adds a NOT LIKE '%name%' test joined with AND, so an offsiteContents
                // row survives when its fileName contains any surviving set name. With no sets,
                // every row for the backup client is deleted.
                if(backupSetNames.Count > 0)
                {
                    cmd += " AND (";

                    bool firstTime = true;

                    for (int i = 0; i < backupSetNames.Count; i++)
                    {
                        if(firstTime)
                        {
                            firstTime = false;
                        }
                        else
                        {
                            cmd += "AND ";
                        }

                        cmd += " fileName NOT LIKE '%' + @backupSet" + i + " + '%' ";
                    }

                    cmd += ");";
                }

                // Both DELETE statements run in a single ExecuteNonQuery call; @agentGuid is added
                // last and used by both.
                selectCmd.CommandText = cmd;
                selectCmd.Parameters.Add(new SqlParameter("agentGuid", agentGuid));
                GenericClient.ExecuteNonQuery(selectCmd);

                //next time deleteStraySpan may remove further things.
                return deletedBackupSetNames;
            }
        }

        #endregion

        /// <summary>
        /// Writes shouldStitchVolume or shouldStitchFolder, chosen by type, for the agent's
        /// backupParams row, with the SyntheticFullOption value passed as the parameter.
        /// </summary>
        public static void SetSyntheticFullOption(String agentGuid, BackupType type, 
            SyntheticFullOption syntheticFullOption)
        {
            String cmd =
                @"UPDATE backupParams SET shouldStitch" + ((type == BackupType.Volume) ? "Volume" : "Folder") +
                " = @syntheticFullOption WHERE agentGuid = @agentGuid";

            GenericClient.ExecuteNonQuery(
                new SqlCommand(cmd)
                {
                    Parameters =
                    {
                        new SqlParameter("agentGuid", agentGuid),
                        new SqlParameter("syntheticFullOption", syntheticFullOption)
                    }
                });
        }

        #region Backup Parameters & Locations

        /// <summary>
        /// Takes the newest backupPassLog row by eventTime. Convert.ToString turns a missing value
        /// into an empty string, so the initial null is never returned.
        /// </summary>
        public static String GetLatestBackupPassword(String agentGuid)
        {
            String password = null;

            String cmd = @"SELECT TOP 1 backupPass FROM backupPassLog WHERE agentGuidProtected = @agentGuid " +
                         @"ORDER BY eventTime DESC";

            password = Convert.ToString(GenericClient.ExecuteScalar(
                new SqlCommand(cmd) 
                { Parameters = { new SqlParameter("agentGuid", agentGuid) } }));

            return password;
        }

        /// <summary>
        /// If several backupParams rows match, ExecuteScalar takes the first. A null scalar
        /// converts to 0.
        /// </summary>
        public static int GetBackupParamsId(String agentGuid)
        {
            int backupParmId = 0;               

            String cmd = @"SELECT backupParamsId FROM backupParams WHERE agentGuid = @agentGuid";

            backupParmId = Convert.ToInt32(GenericClient.ExecuteScalar(
                new SqlCommand(cmd)
                {
                    Parameters = { new SqlParameter("agentGuid", agentGuid) }
                }));

            return backupParmId;
        }

        #endregion
        
        /// <summary>
        /// Reads the two newest scriptStatus rows among the six backup and verify script ids. It
        /// returns true only when both are scriptId. Example: newest and second newest both
        /// BackupVolumeImage gives true for BackupVolumeImage. If the newest is VerifyVolumeBackup,
        /// the loop breaks at once and returns false. A single row also returns false.
        /// </summary>
        public static bool CheckIfThisIsSecondCall(String agentGuid, BackupScriptIds scriptId)
        {
            String cmd =
                @"SELECT TOP 2 scriptId FROM scriptStatus WHERE agentGuid = @agentGuid " +
                @" AND scriptId IN (@scriptId1, @scriptId2, @scriptId3, @scriptId4, @scriptId5, @scriptId6) " +
                @" ORDER BY lastExecTime DESC";

            SqlCommand select = new SqlCommand(cmd);
            select.Parameters.Add(new SqlParameter("agentGuid", agentGuid));
            select.Parameters.Add(new SqlParameter("scriptId1", BackupScriptIds.BackupVolumeImage));
            select.Parameters.Add(new SqlParameter("scriptId2", BackupScriptIds.VerifyVolumeBackup));
            select.Parameters.Add(new SqlParameter("scriptId3", BackupScriptIds.BackupFolderImage));
            select.Parameters.Add(new SqlParameter("scriptId4", BackupScriptIds.VerifyFolderBackup));
            select.Parameters.Add(new SqlParameter("scriptId5", BackupScriptIds.BackupDone));
            select.Parameters.Add(new SqlParameter("scriptId6", BackupScriptIds.VerifyDone));

            DataTable table = GenericClient.ExecuteDataTable(select);

            bool firstTime = false;
            bool secondTime = false;

            foreach (DataRow row in table.Rows)
            {
                // The stored id is read as Int64 and compared against the enum cast to int.
                Int64 id = Convert.ToInt64(row["scriptId"]);
                if (!firstTime)
                {
                    if (id != (int)scriptId)
                        break;

                    firstTime = true;
                }
                else if (id == (int)scriptId)
                {
                    secondTime = true;
                    break;
                }
            }

            return secondTime;
        }

        /// <summary>
        /// Shifts every existing set of this type up by one fullBakIndex, then inserts the new
        /// directory at index 1. Example: sets at 1 and 2 become 2 and 3, and the new set takes 1.
        /// </summary>
        public static void CreateNewVolBackup(String agentGuid, String directoryName, BackupType type)
        {
            String cmd = 
                @" UPDATE backupVol SET fullBakIndex = fullBakIndex + 1 " +
                @"  WHERE agentGuid = @agentGuid and bakType = @bakType";

            SqlCommand updateCmd = new SqlCommand(cmd);
            updateCmd.Parameters.Add(new SqlParameter("agentGuid", agentGuid));
            updateCmd.Parameters.Add(new SqlParameter("directoryName", directoryName));
            updateCmd.Parameters.Add(new SqlParameter("bakType", (int)type));
            GenericClient.ExecuteNonQuery(updateCmd);

            // The insert must follow the update; run the other way round, the new row would also
            // be bumped to index 2.
            cmd = 
                @" INSERT INTO backupVol (agentGuid, fullBakIndex, bakType, volFldrName) " +
                @"  VALUES (@agentGuid, 1, @bakType, @directoryName);";

            updateCmd = new SqlCommand(cmd);
            updateCmd.Parameters.Add(new SqlParameter("agentGuid", agentGuid));
            updateCmd.Parameters.Add(new SqlParameter("directoryName", directoryName));
            updateCmd.Parameters.Add(new SqlParameter("bakType", (int)type));
            GenericClient.ExecuteNonQuery(updateCmd);
        }

        /// <summary>
        /// Maps offsite client guid to server guid for every pair that holds offsiteContents for
        /// this backup client, skipping files listed in invalidatedOffsiteContents for the same
        /// pair. Both guids are converted to varchar(26) here and in
        /// GetOffsiteServerGuidFromOffsiteClientGuid, so the string comparison sees one format.
        /// </summary>
        public static void GetOffsiteServersAndClients(String agentGuid, BackupType type,
            out Dictionary<String, String> agentGuidsOfOffsiteMachines)
        {
            agentGuidsOfOffsiteMachines = new Dictionary<String, String>();

            string cmd =
				@"	SELECT DISTINCT
						CONVERT(varchar(26), oc.serverAgentGuid) AS serverAgentGuid,
						CONVERT(varchar(26), oc.clientAgentGuid) AS clientAgentGuid 
					FROM
						offsiteContents oc
					WHERE
						oc.backupClientAgentGuid = @agentGuid
							AND 
						oc.fileName NOT IN 
						(	SELECT
								ioc.fileName
							FROM
								invalidatedOffsiteContents ioc 
							WHERE
								ioc.serverAgentGuid = oc.serverAgentGuid 
							AND
								ioc.clientAgentGuid = oc.clientAgentGuid)";

            SqlCommand offsiteListCommand = new SqlCommand(cmd);
            offsiteListCommand.Parameters.Add(new SqlParameter("agentGuid", agentGuid));
            offsiteListCommand.Parameters.Add(new SqlParameter("type", BudrLib.BackupUtilities.GetBackupSetSubDirectory(type)));
            
            DataTable table = GenericClient.ExecuteDataTable(offsiteListCommand);

            foreach(DataRow row in table.Rows)
            {
                String offsiteServerAgentGuid = Convert.ToString(row["serverAgentGuid"]);
                String offsiteClientAgentGuid = Convert.ToString(row["clientAgentGuid"]);

                // Check that the client and server are really linked
                String serverGuidFromClient = BackupUtilities.GetOffsiteServerGuidFromOffsiteClientGuid(offsiteClientAgentGuid);
                // A pair is kept only when the client's registered server matches. An unregistered
                // client converts to "" and fails the test. DISTINCT plus a single registered
                // server per client means each client key is added at most once.
                if (serverGuidFromClient != null && serverGuidFromClient.Equals(offsiteServerAgentGuid))
                    agentGuidsOfOffsiteMachines.Add(offsiteClientAgentGuid, offsiteServerAgentGuid);
            }
        }

        /// <summary>
        /// Returns the offsiteMachGuid of the client's offsiteClient row as text; Convert.ToString
        /// gives "" when there is no row.
        /// </summary>
        public static String GetOffsiteServerGuidFromOffsiteClientGuid(String clientAgentGuid)
        {
            string serverAgentGuid = null;

            string cmd = "SELECT CONVERT(varchar(26), offsiteMachGuid) FROM offsiteClient WHERE agentGuid = @agentGuid";
            serverAgentGuid = Convert.ToString(GenericClient.ExecuteScalar(
                new SqlCommand(cmd)
                {
                    Parameters = { new SqlParameter("agentGuid", clientAgentGuid) }
                }));

            return serverAgentGuid;
        }
        
        /// <summary>
        /// Collects set names of both types for the agent, since bakType is not filtered.
        /// </summary>
        public static List<String> GetValidBackupSets(String agentGuid)
        {
            List<string> fullList = new List<string>();

            string cmd =
                @"SELECT volFldrName FROM backupVol " +
                @" WHERE agentGuid = @agentGuid";

            SqlCommand command = new SqlCommand(cmd);
            command.Parameters.Add(new SqlParameter("agentGuid", agentGuid));

            DataTable table = GenericClient.ExecuteDataTable(command);
            foreach(DataRow row in table.Rows)
            {
                fullList.Add(Convert.ToString(row["volFldrName"]));
            }

            return fullList;
        }

        /// <summary>
        /// Decides for an offsite server whether to schedule OffsiteSyntheticFullBackup. With
        /// nothing in process it may go ahead. With a job in process, it frees the queue when the
        /// newest status of the two synthetic scripts reports failure, or when neither follow-up
        /// script is assigned. It then schedules only if a ready queue row exists and the script is
        /// not already assigned.
        /// </summary>
        public static void ScheduleOffsiteSyntheticFullIfNecessary(string agentGuid)
        {
            string cmd = @"SELECT COUNT(*) FROM offsiteSyntheticFullQueue WHERE serverAgentGuid = @agentGuid AND inProcess = 1";
            SqlCommand command = new SqlCommand(cmd);
            command.Parameters.Add(new SqlParameter("agentGuid", agentGuid));

            int count = Convert.ToInt32(GenericClient.ExecuteScalar(command));

            // Assume we can schedule a new offsite synthetic full.  Set this to false if we determine that
            //  we should not schedule a new one.
            bool shouldServerAllowNewOffsiteSyntheticFulls = (count == 0);
            
            // A missing status converts to an empty string, which contains no "failed" and so
            // takes the else branch.
            if (count > 0)
            {
                // See if the current offsite synthetic full has failed.
                cmd = @" SELECT TOP 1 lastExecStatus FROM scriptStatus WHERE agentGuid = @agentGuid
                         AND scriptId IN (@offsiteSyntheticFullBackup, @offsiteSyntheticFullBackupDone) 
                         ORDER BY lastExecTime DESC";

                command = new SqlCommand(cmd);
                command.Parameters.Add(new SqlParameter("agentGuid", agentGuid));
                command.Parameters.Add(new SqlParameter("offsiteSyntheticFullBackup", (int)BackupScriptIds.OffsiteSyntheticFullBackup));
                command.Parameters.Add(new SqlParameter("offsiteSyntheticFullBackupDone", (int)BackupScriptIds.OffsiteSyntheticFullBackupDone));

                String status = Convert.ToString(GenericClient.ExecuteScalar(command));
                
                // ToLower makes the match case-insensitive, e.g. "Script Failed at step 2" counts
                // as a failure.
                if (status == null || status.ToLower().IndexOf("failed") >= 0)
                {
                    shouldServerAllowNewOffsiteSyntheticFulls = true;
                    // Hands the in-process jobs to OffsiteSyntheticFullDone to be marked with its
                    // failed constant, then clears its last backup set, before a new job may be
                    // scheduled.
                    OffsiteSyntheticFullDone.MarkAllInProcessAsFailed(agentGuid,
                        OffsiteSyntheticFullDone.c_offsiteSyntheticFullFailed);

                    OffsiteSyntheticFullDone.ClearLastBackupSet(agentGuid);
                }
                else
                {
                    // See if we have disk space to verify the synthetic full.

                    // If we don't have new image contents, then we will skip the verify.  As such, we should also
                    // stop this synthetic full from running.
                    cmd = @"
					SELECT
								COUNT(*)
							FROM
								scriptAssignment
							WHERE
								agentGuid = @agentGuid
									AND
								scriptId IN (
									@offsiteSyntheticFullBackupDone,
									@checkTrueImageCmdStatus
								)";
							
					command = new SqlCommand(cmd);
					command.Parameters.AddRange
					(new SqlParameter[] {
						new SqlParameter("agentGuid", agentGuid),
						new SqlParameter("offsiteSyntheticFullBackupDone", (int)BackupScriptIds.OffsiteSyntheticFullBackupDone),
						new SqlParameter("checkTrueImageCmdStatus", (int)BackupScriptIds.CheckTrueImageCmdStatus)
					});

					int scriptAssignments = Convert.ToInt32(GenericClient.ExecuteScalar(command));

					// When neither the done script nor the status-check script is assigned to the
					// server, the running job is taken as finished. Every queue row for the server
					// gets inProcess 0, and a new synthetic full may be scheduled.
					if(scriptAssignments == 0)
					{
						shouldServerAllowNewOffsiteSyntheticFulls = true;

						// Mark current jobs as finished.
						cmd = @"
					UPDATE offsiteSyntheticFullQueue 
									SET inProcess = 0
									WHERE serverAgentGuid = @agentGuid";
								
						command = new SqlCommand(cmd);
						command.Parameters.Add(new SqlParameter("agentGuid", agentGuid));						
						GenericClient.ExecuteScalar(command );
					}
                }
            }

            // Counts ready rows with a tibIdPath that were queued before the earliest not-ready
            // row of the same backup client, server and client; with no not-ready rows, the
            // '20330101' fallback lets any ready row count. Example: ready on day 1 and not-ready
            // on day 2 counts, but a not-ready row from day 0 blocks it.
            if (shouldServerAllowNewOffsiteSyntheticFulls)
            {
                // Only schedule one if we don't have a ready one in queue.  There are
                // times where a new offsite full gets queued up before the old one has finished processing.
                cmd = @"
					SELECT
						COUNT(*)
					FROM
						offsiteSyntheticFullQueue q
					WHERE
						q.serverAgentGuid = @agentGuid 
					AND
						q.readyToGo = 1
					AND 
						q.tibIdPath IS NOT NULL
					AND
						q.dateQueuedUp <
							(	SELECT
									ISNULL(MIN(q2.dateQueuedUp), '20330101')
								FROM
									offsiteSyntheticFullQueue q2
								WHERE
									q.backupClientAgentGuid = q2.backupClientAgentGuid
								AND
									q.serverAgentGuid = q2.serverAgentGuid
								AND
									q.clientAgentGuid = q2.clientAgentGuid
								AND
									q2.readyToGo = 0)";

                command = new SqlCommand(cmd);
                command.Parameters.Add(new SqlParameter("agentGuid", agentGuid));

                int readyToGoQueueCount = Convert.ToInt32(GenericClient.ExecuteScalar(command));

                // Schedules for the current time, and only when no OffsiteSyntheticFullBackup
                // assignment already exists for the server.
                if(readyToGoQueueCount > 0)
                {
                    cmd = @" SELECT COUNT(*) FROM scriptAssignment WHERE agentGuid = @agentGuid AND scriptId = @scriptId";
                    command = new SqlCommand(cmd);
                    command.Parameters.Add(new SqlParameter("agentGuid", agentGuid));
                    command.Parameters.Add(new SqlParameter("scriptId", (int)BackupScriptIds.OffsiteSyntheticFullBackup));

                    int scriptAlreadyExists = Convert.ToInt32(GenericClient.ExecuteScalar(command));

                    if (scriptAlreadyExists == 0)
                    {
                        ClassicScheduler.ScheduleScript((int)BackupScriptIds.OffsiteSyntheticFullBackup, agentGuid, DateTime.Now);
                    }
                } 
            }
        }

        /// <summary>
        /// Uses decimal units (powers of 1000) with three significant digits. Examples: 1,234,567
        /// bytes gives "1.23 MB", 1500 gives "1.5 kB" and 999 gives "999 B". Values below 1000,
        /// negatives included, print as plain bytes, and the decimal separator follows the current
        /// culture.
        /// </summary>
        public static String GetFileSizeString(Int64 bytes)
        {
            double size;
            string suffix;
            if (bytes >= 1000000000000)
            {
                size = bytes / 1000000000000.0;
                suffix = "T";
            }
            else if (bytes >= 1000000000)
            {
                size = bytes / 1000000000.0;
                suffix = "G";
            }
            else if (bytes >= 1000000)
            {
                size = bytes / 1000000.0;
                suffix = "M";
            }
            else if (bytes >= 1000)
            {
                size = bytes / 1000.0;
                suffix = "k";
            }
            else
            {
                size = bytes;
                suffix = "";
            }

            return String.Format("{0:G3} {1}B", size, suffix);
        }

        /// <summary>
        /// Finds the earliest future assignment among this type's incremental, full and force-full
        /// scripts. When that is the incremental, it schedules force-full one second before it,
        /// e.g. an incremental at 02:00:00 gets force-full at 01:59:59. When the earliest is
        /// already a full or force-full, nothing is scheduled. The stitch flag update runs in every
        /// case.
        /// </summary>
        public static void ScheduleNextAgentBackupAsFull(string agentGuid, BackupType type)
        {            
            int forceScriptId = (type == BackupType.Folder) ? (int)BackupScriptIds.ForceFullFolderBackup :
                (int)BackupScriptIds.ForceFullVolumeBackup;

            int incScriptId = (type == BackupType.Folder) ? (int)BackupScriptIds.BackupFolderImage : (int)BackupScriptIds.BackupVolumeImage;

            //Determine if the next scheduled backup was going to be an incremental backup.
            String cmd = 
                "SELECT TOP 1 ISNULL(scriptId, 0) AS scriptId, ISNULL(execScriptTime, '19800101') AS execScriptTime FROM scriptAssignment " + 
                " WHERE (scriptId = @incScriptId OR scriptId = @fullScriptId OR scriptId = @forceScriptId) " +                
                " AND agentGuid = @agentGuid AND execScriptTime > CURRENT_TIMESTAMP ORDER BY execScriptTime";
            
            DataTable table = GenericClient.ExecuteDataTable(
                new SqlCommand(cmd)
                    {
                        Parameters = 
                        { 
                            new SqlParameter("agentGuid", agentGuid),
                            new SqlParameter("forceScriptId", forceScriptId),
                            new SqlParameter("fullScriptId", (type == BackupType.Volume) ? (int)BackupScriptIds.FullVolumeBackup : (int)BackupScriptIds.FullFolderBackup),
                            new SqlParameter("incScriptId", incScriptId)
                        }
                    });

            if (table.Rows.Count > 0)
            {
                Int64 scriptId = Convert.ToInt64(table.Rows[0]["scriptId"]);
                if (scriptId == incScriptId)
                {
                    //Change the incremental backup script to 1 second before the actual incremental backup will occur.
                    //This ensures that the incremental backup doesn't run, and that the full will always run first.
                    DateTime time = Convert.ToDateTime(table.Rows[0]["execScriptTime"]);
                    time = time.AddSeconds(-1.00);
                    ClassicScheduler.ScheduleScript(forceScriptId, agentGuid, time);
                }
            }

            // Next backup should be a complete synthetic full.
            MakeNextFullBeACompleteFull(agentGuid, type);
        }

        /// <summary>
        /// Changes the type's ShouldStitch column to 3 only where its current value is 1, with null
        /// counted as 0. So 1 becomes 3, while 0, 2, 3 and null stay unchanged.
        /// </summary>
        public static void MakeNextFullBeACompleteFull(string agentGuid, BackupType type)
        {
            string shouldStitch = (type == BackupType.Volume) ? "ShouldStitchVolume" : "ShouldStitchFolder";

            // The next synthetic full will be a complete synthetic full.
            string cmd = @"UPDATE backupParams SET " + shouldStitch + @" = 3 WHERE 
                        agentGuid = @agentGuid 
                        AND ISNULL(" + shouldStitch + @", 0) = 1";
            
            // Update DB that backup params does not shuffle.
            GenericClient.ExecuteNonQuery(
                new SqlCommand(cmd)
                { Parameters = { new SqlParameter("agentGuid", agentGuid) } });            
        }

        /// <summary>
        /// "AllPossible" drops the WHERE clause and the parameter, so every row of offsiteClient
        /// and offsiteSrvr is covered. Each row gets a DistributeIgnoreListScript, flagged true
        /// when it came from offsiteSrvr, which is created before it is scheduled on that agent. An
        /// agent in both tables gets two scripts, and an agent in neither gets none.
        /// </summary>
        public static void DistributeIgnoreList(string agentGuid)
        {
            bool broadcast = agentGuid == "AllPossible";

            string agentMatch = broadcast ? "" : " WHERE agentGuid = @agentGuid";

            foreach(String table in new string[] { "offsiteClient", "offsiteSrvr"})
            {
                String cmd = "SELECT CONVERT(varchar(26), agentGuid) AS agentGuid FROM " + table + " " + agentMatch;

                SqlCommand command = new SqlCommand(cmd);
                if (!broadcast)
                {
                    command.Parameters.Add(new SqlParameter("agentGuid", agentGuid));
                }

                DataTable dt = GenericClient.ExecuteDataTable(command);

                foreach (DataRow row in dt.Rows)
                {
                    string rowAgentGuid = Convert.ToString(row["agentGuid"]);

                    BudrLib.Scripts.DistributeIgnoreListScript script = new BudrLib.Scripts.DistributeIgnoreListScript(rowAgentGuid,
                        table == "offsiteSrvr", String.Format("Distribute {0} Ignore List - {1}", table == "offsiteSrvr" ? "Server" : "Client", rowAgentGuid));
                    
                    script.CreateScript();
                    script.ScheduleOn(rowAgentGuid);
                }
            }
        }

        /// <summary>
        /// Works out a location by matching the local server path's ending.
        /// "&lt;backupClient&gt;\&lt;sub&gt;" gives "", and a bare "&lt;backupClient&gt;" gives the
        /// sub directory. Otherwise it consults the other local server of the pair, and with none
        /// it gives "&lt;backupClient&gt;\&lt;sub&gt;". Example: Volume with local path
        /// D:\Store\G1\VolBackup and client G1 gives "". D:\Store with no other server gives
        /// "G1\VolBackup". Checks run in order and the first match wins.
        /// </summary>
        public static string GetOffsiteRelativeBackupSetPath(string offsiteClientAgentGuid, string backupClientAgentGuid, BackupType type)
        {
            string relativeLocation = string.Empty;
            string localPath = OffsiteStatus.GetLocalServerPath(offsiteClientAgentGuid);

            if (!String.IsNullOrEmpty(localPath))
            {
                string backupSetSubDirectory = BackupUtilities.GetBackupSetSubDirectory(type);

                if (localPath.EndsWith(backupClientAgentGuid + "\\" + backupSetSubDirectory))
                {
                    relativeLocation = String.Empty;
                }
                else if (localPath.EndsWith(backupClientAgentGuid))
                {
                    relativeLocation = backupSetSubDirectory;
                }
                else
                {
                    string otherLocalServerPath;
                    string otherLocalServerAgentGuid;

                    // The remaining cases depend on where the local path and the other server's
                    // path end: at the other server's guid, with or without the sub directory, or
                    // at neither. The result can be "", the sub directory, or a path built from
                    // the other server's guid.
                    OffsiteStatus.GetOtherLocalServerPath(offsiteClientAgentGuid, backupClientAgentGuid, out otherLocalServerPath, out otherLocalServerAgentGuid);
                    
                    if(otherLocalServerPath == "")
                    {
                        relativeLocation = Path.Combine(backupClientAgentGuid, backupSetSubDirectory);
                    }
                    else if (localPath.EndsWith(otherLocalServerAgentGuid + "\\" + backupSetSubDirectory))
                    {
                        relativeLocation = String.Empty;
                    }
                    else if(localPath.EndsWith(otherLocalServerAgentGuid))
                    {
                        if (otherLocalServerPath.EndsWith(backupClientAgentGuid + "\\" + backupSetSubDirectory))
                        {
                            relativeLocation = string.Empty;
                        }
                        else
                        {
                            relativeLocation = backupSetSubDirectory;
                        }
                    }
                    else
                    {
                        if(otherLocalServerPath.EndsWith(backupClientAgentGuid + "\\" + backupSetSubDirectory))
                        {
                            relativeLocation = otherLocalServerAgentGuid;
                        }
                        else if(otherLocalServerPath.EndsWith(backupClientAgentGuid))
                        {
                            relativeLocation = Path.Combine(otherLocalServerAgentGuid, backupSetSubDirectory);
                        }
                        else
                        {
                            relativeLocation = Path.Combine(otherLocalServerAgentGuid, 
                                Path.Combine(backupClientAgentGuid, backupSetSubDirectory));
                        }
                    }
                }
            }

            return relativeLocation;
        }

        /// <summary>
        /// Like GetOffsiteRelativeBackupSetPath, but it accepts either the volume or the folder sub
        /// directory, and the result starts at the backup client guid, with the last component
        /// taken from the path itself. Example: E:\G1\FldrBackup with client G1 gives
        /// "G1\FldrBackup", and E:\G1 gives "G1". When no case matches, or no other local server is
        /// found, it returns "".
        /// </summary>
        public static string getMissingOffsiteContentsPathFromDirectoryPath(string offsiteClientAgentGuid, string backupClientAgentGuid)
        {
            string relativeLocation = string.Empty;
            string localPath = OffsiteStatus.GetLocalServerPath(offsiteClientAgentGuid);

            if (!String.IsNullOrEmpty(localPath))
            {
                string volumeSubDirectory = BackupUtilities.GetBackupSetSubDirectory(BackupType.Volume);
                string folderSubDirectory = BackupUtilities.GetBackupSetSubDirectory(BackupType.Folder);

                if (localPath.EndsWith(backupClientAgentGuid + "\\" + volumeSubDirectory) ||
                    localPath.EndsWith(backupClientAgentGuid + "\\" + folderSubDirectory))
                {
                    relativeLocation = Path.Combine(backupClientAgentGuid, Path.GetFileName(localPath));
                }
                else if (localPath.EndsWith(backupClientAgentGuid))
                {
                    relativeLocation = backupClientAgentGuid;
                }
                else
                {
                    string otherLocalServerPath;
                    string otherLocalServerAgentGuid;

                    OffsiteStatus.GetOtherLocalServerPath(offsiteClientAgentGuid, backupClientAgentGuid, out otherLocalServerPath, out otherLocalServerAgentGuid);

                    if (otherLocalServerPath == "")
                    {
                        relativeLocation = string.Empty;
                    }
                    else if (localPath.EndsWith(otherLocalServerAgentGuid + "\\" + volumeSubDirectory) ||
                             localPath.EndsWith(otherLocalServerAgentGuid + "\\" + folderSubDirectory))
                    {
                        relativeLocation = Path.Combine(otherLocalServerAgentGuid, Path.GetFileName(localPath));
                    }
                    else if (localPath.EndsWith(otherLocalServerAgentGuid))
                    {
                        if(otherLocalServerPath.EndsWith(backupClientAgentGuid + "\\" + volumeSubDirectory) ||
                           otherLocalServerPath.EndsWith(backupClientAgentGuid + "\\" + folderSubDirectory))
                        {
                            relativeLocation = Path.Combine(backupClientAgentGuid, Path.GetFileName(localPath));
                        }
                        else
                        {
                            relativeLocation = backupClientAgentGuid;
                        }
                    }
                    else
                    {
                        if(otherLocalServerPath.EndsWith(backupClientAgentGuid + "\\" + volumeSubDirectory) ||
                           otherLocalServerPath.EndsWith(backupClientAgentGuid + "\\" + folderSubDirectory))
                        {
                            relativeLocation = Path.Combine(backupClientAgentGuid, Path.GetFileName(otherLocalServerPath));
                        }
                        else if (otherLocalServerPath.EndsWith(backupClientAgentGuid))
                        {
                            relativeLocation = backupClientAgentGuid;
                        }
                        else
                        {
                            relativeLocation = string.Empty;
                        }
                    }
                }
            }

            return relativeLocation;
        }

        /// <summary>
        /// Overload for callers that do not need to know whether a failure should be retried; the
        /// flag is discarded.
        /// </summary>
        public static void ProcessSyntheticFullMessages(string agentGuid, string auditDirectory, BackupType type, BackupLogEntry logEntry, bool offsiteBackup)
        {
            bool dontCareFailedInAWayThatNeedsRetry = false;
            ProcessSyntheticFullMessages(agentGuid, auditDirectory, type, logEntry, offsiteBackup, ref dontCareFailedInAWayThatNeedsRetry);
        }


        /// <summary>
        /// Does nothing when SyntheticPrepLog.js is absent. Warning flags each add a backupLog row
        /// and processing goes on. Failure flags are tested in a fixed order, and the first one
        /// found fails logEntry and returns. All failures ask for a retry except the no-space one.
        /// A missing ProcessComplete counts as an interruption. With no failure, logEntry and the
        /// flag are left untouched.
        /// </summary>
        public static void ProcessSyntheticFullMessages(string agentGuid, string auditDirectory, BackupType type, BackupLogEntry logEntry, bool offsiteBackup, ref bool failedInAWayThatNeedsRetry)
        {
            string path = Path.Combine(auditDirectory, "SyntheticPrepLog.js");
            if (File.Exists(path))
            {
                try
                {
                    // The translated subject fills {0} in every message, naming either the offsite
                    // server or this machine.
                    string machineInDialog = offsiteBackup ? Xlate.Translate("The offsite server") : Xlate.Translate("This machine");
                    // A root that is not a JSON object, or content that deserializes to null,
                    // throws inside the try and ends in the interrupted outcome.
                    JObject json = (JObject)JsonConvert.DeserializeObject(File.ReadAllText(path));
                    BackupLogType logType = (type == BackupType.Volume) ? BackupLogType.VolumeSyntheticFullBackup : BackupLogType.FolderSyntheticFullBackup;

                    JToken localPathNamedRemote;
                    // LocalPathNamedRemote and the two space flags act only when their value is
                    // true. LocalCopyFailed, MightRunOutOfSpaceForStitch and the failure keys act
                    // as soon as the key is present, whatever its value.
                    if (json.TryGetValue("LocalPathNamedRemote", out localPathNamedRemote) && localPathNamedRemote.Value<bool>())
                    {
                        InsertBackupLog(agentGuid, logType, BackupLogResult.Warning,
                            Xlate.Format("{0} is configured to backup to a network location, however the " +
                            "network location points back to a local location. Please switch the image location to point to " +
                            "the local path to the backup location.", machineInDialog));
                    }

                    JToken noSpaceForNewSet;
                    JToken noSpaceForOldSet;
                    // NoSpaceForOldSet is read only when NoSpaceForNewSet is true. It decides
                    // whether to say that all synthetic work goes over the network, or only the
                    // new set.
                    if (json.TryGetValue("NoSpaceForNewSet", out noSpaceForNewSet) && noSpaceForNewSet.Value<bool>())
                    {
                        if (json.TryGetValue("NoSpaceForOldSet", out noSpaceForOldSet) && noSpaceForOldSet.Value<bool>())
                        {
                            InsertBackupLog(agentGuid, logType, BackupLogResult.Warning,
                                Xlate.Format("{0} does not have enough local hard drive space to " +
                                "copy backups sets for a " +
                                "synthetic full backup. As such, synthetic full backups will be performed over the network, which may decrease reliability.", machineInDialog));
                        }
                        else
                        {
                            InsertBackupLog(agentGuid, logType, BackupLogResult.Warning,
                                Xlate.Format("{0} does not have enough local hard drive space to " +
                                "copy both the original and new backups sets for a synthetic full backup. " +
                                "As such, the original backup will be copied locally, and the new synthetic full " +
                                "backups will be created directly over the network, which may decrease reliability.", machineInDialog));
                        }
                    }

                    JToken localCopyFailed;
                    if (json.TryGetValue("LocalCopyFailed", out localCopyFailed))
                    {
                        InsertBackupLog(agentGuid, logType, BackupLogResult.Warning,
                            Xlate.Format("{0} failed to copy the old backup set to the local disk for synthetic backup. " +
                            "As such, synthetic full backups will be performed over the network, which may decrease reliability.", machineInDialog));
                    }

                    JToken mightRunOutOfSpace;
                    if (json.TryGetValue("MightRunOutOfSpaceForStitch", out mightRunOutOfSpace))
                    {
                        InsertBackupLog(agentGuid, logType, BackupLogResult.Warning,
                            Xlate.Format("{0} may run out of disk space during a synthetic backup as the image location is nearly full.", machineInDialog));
                    }

                    JToken remoteCopyFailed;
                    if (json.TryGetValue("RemoteCopyFailed", out remoteCopyFailed))
                    {
                        failedInAWayThatNeedsRetry = true;
                        logEntry.Status = BackupStatus.Failed;
                        logEntry.EntryText = Xlate.Format("{0} failed to copy the new synthetic backup set to the remote image location.", machineInDialog);
                        return;
                    }

                    JToken failedDueToNoSpace;
                    if (json.TryGetValue("FailedDueToNoSpaceForStitch", out failedDueToNoSpace))
                    {
                        // Disk-full is the one failure that sets the flag to false, since it is
                        // not marked for retry.
                        failedInAWayThatNeedsRetry = false;
                        logEntry.Status = BackupStatus.Failed;
                        logEntry.EntryText = Xlate.Format("{0} failed to create the synthetic backup as the image location disk is full.", machineInDialog);
                        return;
                    }

                    JToken win32Error;
                    if (json.TryGetValue("CaughtWin32Error", out win32Error))
                    {
                        failedInAWayThatNeedsRetry = true;
                        logEntry.Status = BackupStatus.Failed;
                        // The error text stored in the log is inserted as the second placeholder
                        // in the entry text.
                        logEntry.EntryText = Xlate.Format("{0} failed during the synthetic backup with the following error: {1}", machineInDialog, win32Error.Value<string>());
                        return;
                    }

                    JToken caughtException;
                    if (json.TryGetValue("CaughtException", out caughtException))
                    {
                        failedInAWayThatNeedsRetry = true;
                        logEntry.Status = BackupStatus.Failed;
                        logEntry.EntryText = Xlate.Format("{0} failed during the synthetic backup with the following error: {1}", machineInDialog, caughtException.Value<string>());
                        return;
                    }

                    JToken processComplete;
                    // All keys above are checked before this one, so a log that reports a failure
                    // never reaches the interrupted outcome through here.
                    if (!json.TryGetValue("ProcessComplete", out processComplete))
                    {
                        SetSyntheticFullInterrupted(logEntry, offsiteBackup, ref failedInAWayThatNeedsRetry);
                        return;
                    }

                }
                catch
                {
                    // A prep log that cannot be read, e.g. one cut short, is taken as an
                    // interrupted process.
                    SetSyntheticFullInterrupted(logEntry, offsiteBackup, ref failedInAWayThatNeedsRetry);
                }
            }
        }

        // Fails the run as an interrupted synthetic full process, to be retried.
        private static void SetSyntheticFullInterrupted(BackupLogEntry logEntry, bool offsiteBackup, ref bool failedInAWayThatNeedsRetry)
        {
            failedInAWayThatNeedsRetry = true;
            logEntry.Status = BackupStatus.Failed;
            // Only the wording depends on offsiteBackup; the status and the retry flag are the
            // same either way.
            logEntry.EntryText = offsiteBackup ?
                Xlate.Format("The synthetic full process was interrupted on the offsite server (perhaps the machine was rebooted).") :
                Xlate.Format("The synthetic full process was interrupted (perhaps the machine was rebooted or the user killed the process).");
        }

        /// <summary>
        /// Stamps eventTime with the local clock through DateTime.Now, leaves durationSec and
        /// imageSize as DBNull, and passes the log type and result enum values as the statusType
        /// and result columns.
        /// </summary>
        public static void InsertBackupLog(string agentGuid, BackupLogType logType, BackupLogResult logResult, string logMessage)
        {
            string cmd =
                @"INSERT INTO backupLog (agentGuid, eventTime, description, durationSec, statusType, result, imageSize)
				  VALUES (@agentGuid, @eventTime, @description, @durationSec, @backupLogType, @backupResult, @imageSize)";

            SqlCommand command = new SqlCommand(cmd);
            command.Parameters.AddRange(
                new SqlParameter[] 
                {
                    new SqlParameter("agentGuid", agentGuid),
                    new SqlParameter("eventTime", DateTime.Now),
                    new SqlParameter("description", logMessage),
                    new SqlParameter("durationSec", DBNull.Value),
                    new SqlParameter("backupLogType", logType),
                    new SqlParameter("backupResult", logResult),
                    new SqlParameter("imageSize", DBNull.Value)
                });

            GenericClient.ExecuteNonQuery(command);
        }
    }
}
