/*
 * Completes one offsite synthetic full backup for an offsite server. It reads one in-process queue
 * row and judges the result from the script outcome, the audit log and the size of the produced
 * .tib against the recorded image size. It then either puts the row back for a retry, or logs the
 * failure or success. On the failure and success paths it deletes the row, fails any rows still in
 * process, removes the tib id file if nothing else uses it, and asks for the next run to be
 * scheduled. CheckForColumns must run before any query that reads retryCount or
 * retrySyntheticFull.
 */
using System;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using Pridavex.SB.VSAInterop.DB;
using Pridavex.SB.VSAInterop.DBData;
using Pridavex.SB.VSAInterop.HelperApp;
using Pridavex.SB.VSAInterop.Agent;
using Pridavex.Utility.Globalization;

namespace BudrLib
{
    /// <summary>
    /// Holds only static members: Finish is the entry point, and ClearLastBackupSet and
    /// MarkAllInProcessAsFailed are also public so they can be called directly.
    /// </summary>
    public class OffsiteSyntheticFullDone
    {
        /// <summary>
        /// Translated result texts that Finish returns and passes to HandleFailure for the backup
        /// logs; being static readonly, they are translated once when the class is initialized.
        /// </summary>
        public readonly static string c_offsiteSyntheticFullFailed = Xlate.Translate("Failed to run the offsite synthetic full script");
        public readonly static string c_offsiteSyntheticFullFileNotFound = Xlate.Translate("Failed to find the offsite synthetic full backup file");
        public readonly static string c_offsiteSyntheticFullFileCorrupted = Xlate.Translate("The offsite synthetic full backup file is corrupted (unexpected file size)");

        /// <summary>
        /// Set only after both ALTER statements succeed, so a failed check is tried again on the
        /// next call. It is not synchronized, but the IF NOT EXISTS guards make a repeated check
        /// harmless.
        /// </summary>
        private static bool s_checkedColumns = false;
        private static void CheckForColumns()
        {
            if (!s_checkedColumns)
            {
                try
                {
                    // Adds the nullable retryCount column if it is missing; Finish reads it
                    // through ISNULL(..., 1), so rows written before the column existed count as a
                    // first attempt.
                    string sql = @"IF NOT EXISTS (SELECT 'X' FROM syscolumns where id = object_id(N'offsiteSyntheticFullQueue') AND name = N'retryCount')
										ALTER TABLE offsiteSyntheticFullQueue ADD retryCount INT NULL";
                    SqlCommand cmd = new SqlCommand(sql);
                    GenericClient.ExecuteNonQuery(cmd);

                    // retrySyntheticFull is the per-server attempt limit read in Finish; NULL is
                    // read as 1, which with retryCount starting at 1 allows no retry.
                    sql = @"IF NOT EXISTS (SELECT 'X' FROM syscolumns where id = object_id(N'offsiteSrvr') AND name = N'retrySyntheticFull')
										ALTER TABLE offsiteSrvr ADD retrySyntheticFull int NULL";
                    cmd = new SqlCommand(sql);
                    GenericClient.ExecuteNonQuery(cmd);

                    s_checkedColumns = true;
                }
                catch (Exception)
                { }
            }
        }

        /// <summary>
        /// Returns "Nothing in process", "Retrying after failure", the failure description or the
        /// success text; managedFilesPath is the base folder that the queue row's tib id path is
        /// combined with.
        /// </summary>
        public static string Finish(string offsiteServerAgentGuid, string managedFilesPath, bool scriptSucceeded)
        {
            // Must come first, because the SELECT below names osfq.retryCount and would fail if
            // the column did not exist yet.
            CheckForColumns();

            // TOP 1 has no ORDER BY, so with several in-process rows any one may come back.
            // imageSize comes from the 'syn' backupStatus row matched by set folder, full backup
            // index and a statusType of 0 for volume or 2 for folder names. With no match the LEFT
            // JOINs give NULL, so imageSize becomes -1, which later skips the size comparison.
            string sql = @"SELECT TOP 1
								osfq.clientAgentGuid,
								osfq.backupClientAgentGuid, 
								osfq.relativePathToBackups,
								osfq.newSetName,
								osfq.tibIdPath,
								osfq.newBackupTibBaseName,
								ISNULL(osfq.retryCount, 1) AS retryCount,
								os.dirPath,
								ISNULL(bs.imageSize, -1) AS imageSize
							FROM 
								offsiteSyntheticFullQueue osfq
									INNER JOIN
								offsiteSrvr os
									ON osfq.serverAgentGuid = os.agentGuid
									LEFT OUTER JOIN
								backupVol bv
									ON osfq.newSetName = bv.volFldrName
										AND
									osfq.backupClientAgentGuid = bv.agentGuid
									LEFT OUTER JOIN
								backupParams bp
									ON osfq.backupClientAgentGuid = bp.agentGuid
									LEFT OUTER JOIN
								backupStatus bs
									ON bp.backupParamsId = bs.backupParamsId
										AND
									bv.fullBakIndex = bs.fullBakIndex
										AND
									bs.backupType = 'syn'
										AND 
									bs.statusType =	CASE 
														WHEN osfq.newBackupTibBaseName = @volBackupName
															THEN 0
														WHEN osfq.newBackupTibBaseName = @folderBackupName
															THEN 2
														ELSE -1
													END
							WHERE
								osfq.serverAgentGuid = @offsiteServerAgentGuid
									AND
								osfq.inProcess = 1";
            SqlCommand cmd = new SqlCommand(sql);
            cmd.Parameters.Add(new SqlParameter("offsiteServerAgentGuid", offsiteServerAgentGuid));
            // Formatting the file-name pattern with an empty argument gives the base name that is
            // compared with newBackupTibBaseName, both in the CASE above and in the type choice
            // below.
            cmd.Parameters.Add(new SqlParameter("volBackupName", String.Format(BackupUtilities.GetBackupFileNameFormat(BackupType.Volume), String.Empty)));
            cmd.Parameters.Add(new SqlParameter("folderBackupName", String.Format(BackupUtilities.GetBackupFileNameFormat(BackupType.Folder), String.Empty)));

            string relativePathToBackups = null;
            string backupClientAgentGuid = null;
            string clientAgentGuid = null;
            string newSetName = null;
            string tibIdRelativePath = null;
            string newBackupTibName = null;
            long originalImageSize = 0;
            int retryCount = 1;
            BackupType type = BackupType.Unknown;

            DataTable resultsTable = GenericClient.ExecuteDataTable(cmd);
            // No in-process row: an error is kept for six months, and the method returns without
            // touching the queue or scheduling anything.
            if (resultsTable.Rows.Count == 0)
            {
                TempData.InsertTempData("BUDR-Error", "Nothing in process after an offsite synthetic full finished", DateTime.Now.AddMonths(6));
                return "Nothing in process";
            }
            else
            {
                backupClientAgentGuid = Convert.ToString(resultsTable.Rows[0]["backupClientAgentGuid"]);
                relativePathToBackups = Convert.ToString(resultsTable.Rows[0]["relativePathToBackups"]);
                clientAgentGuid = Convert.ToString(resultsTable.Rows[0]["clientAgentGuid"]);
                newSetName = Convert.ToString(resultsTable.Rows[0]["newSetName"]);
                tibIdRelativePath = Convert.ToString(resultsTable.Rows[0]["tibIdPath"]);
                newBackupTibName = Convert.ToString(resultsTable.Rows[0]["newBackupTibBaseName"]);
                // Neither column can be NULL here, because the query maps NULL to -1 and 1, so
                // these conversions do not meet DBNull.
                originalImageSize = Convert.ToInt64(resultsTable.Rows[0]["imageSize"]);
                retryCount = Convert.ToInt32(resultsTable.Rows[0]["retryCount"]);
                // Any name other than the volume base name, including an unexpected one, is
                // handled as a folder backup.
                if (newBackupTibName == String.Format(BackupUtilities.GetBackupFileNameFormat(BackupType.Volume), String.Empty))
                {
                    type = BackupType.Volume;
                }
                else
                {
                    type = BackupType.Folder;
                }
            }
            // The offsite server's audit folder, where the script's synthetic full log and its
            // directory listing are read.
            AgentPath offsitePath = new AgentPath(offsiteServerAgentGuid);
            string offsiteAuditPath = offsitePath.UserProfileAuditPath;

            bool succeeded = false;
            bool needsToBeRetried = false;
            string resultDescription = null;
            // Checks are tried in order. A failed log entry keeps its own text. A missing file
            // reports not found. A known original size must match exactly, and an unknown size
            // (-1) counts as success. Example: with an original size of 1000 and a found size of
            // 999, the run fails as corrupted and "1000 was expected, but 999 was found" is
            // logged.
            if (scriptSucceeded)
            {
                string auditSyntheticLogPath = Path.Combine(offsiteAuditPath, "syntheticFullLog.xml");

                AcronisLogReader reader = new AcronisLogReader(offsiteServerAgentGuid, auditSyntheticLogPath);
                BackupLogEntry lastKnownResult;
                int entryCount;
                reader.ReadBackupLog(out lastKnownResult, out entryCount);
                // Only this call can set needsToBeRetried, so a script that did not run is never
                // retried.
                BackupUtilities.ProcessSyntheticFullMessages(backupClientAgentGuid, offsiteAuditPath, type, lastKnownResult, true, ref needsToBeRetried);
                resultDescription = lastKnownResult.EntryText;
                // An unreadable directory listing throws a BackupException out of Finish here,
                // before any queue row is cleared.
                long backupSize = GetOffsiteSyntheticBackupSize(offsiteAuditPath, type);


                if (lastKnownResult.Status == BackupStatus.Failed)
                {
                    succeeded = false;
                }
                else if (backupSize <= 0)
                {
                    succeeded = false;
                    resultDescription = c_offsiteSyntheticFullFileNotFound;
                }
                else if (originalImageSize >= 0)
                {
                    succeeded = (backupSize == originalImageSize);
                    if (!succeeded)
                    {
                        resultDescription = c_offsiteSyntheticFullFileCorrupted;
                        TempData.InsertTempData("BUDR-Error", String.Format("Offsite Synthetic file size does not match. {0} was expected, but {1} was found", originalImageSize, backupSize), DateTime.Now.AddMonths(6));
                    }
                }
                else
                {
                    succeeded = true;
                }
            }
            else
            {
                succeeded = false;
                resultDescription = c_offsiteSyntheticFullFailed;
            }

            // This check does not look at succeeded: a run flagged for retry is requeued whenever
            // the limit allows, whatever the size check found.
            if (needsToBeRetried)
            {
                sql = @"SELECT ISNULL(retrySyntheticFull, 1) FROM offsiteSrvr WHERE agentGuid = @serverAgentGuid";
                cmd = new SqlCommand(sql);
                cmd.Parameters.Add(new SqlParameter("serverAgentGuid", offsiteServerAgentGuid));
                int retrySyntheticFull = Convert.ToInt32(GenericClient.ExecuteScalar(cmd));

                // Example: with a limit of 3, the first finish stores 2 and the second stores 3.
                // The third gives 3 < 3, which is false, so the failure is handled. That makes
                // three attempts in all.
                if (retryCount < retrySyntheticFull)
                {
                    // Clears inProcess on the in-process row with the earliest dateQueuedUp and
                    // stores the incremented count. The row stays queued, so the early return
                    // skips HandleFailure, the row deletion and the tib id cleanup.
                    sql = @"	UPDATE
									offsiteSyntheticFullQueue
								SET
									retryCount = @retryCount,
									inProcess = 0
								WHERE
									serverAgentGuid = @offsiteServerAgentGuid
										AND
									inProcess = 1
										AND
									dateQueuedUp = (SELECT MIN(dateQueuedUp) FROM offsiteSyntheticFullQueue
													WHERE
														serverAgentGuid = @offsiteServerAgentGuid
															AND
														inProcess = 1)";
                    cmd = new SqlCommand(sql);
                    cmd.Parameters.AddRange(new SqlParameter[] { new SqlParameter("offsiteServerAgentGuid", offsiteServerAgentGuid),
																new SqlParameter("retryCount", retryCount + 1)});
                    GenericClient.ExecuteNonQuery(cmd);
                    BackupUtilities.ScheduleOffsiteSyntheticFullIfNecessary(offsiteServerAgentGuid);
                    return "Retrying after failure";
                }
            }

            string result = null;
            // HandleFailure errors are logged and swallowed so that the queue cleanup after this
            // branch still runs.
            if (!succeeded)
            {
                try
                {
                    HandleFailure(offsiteServerAgentGuid, clientAgentGuid, backupClientAgentGuid, relativePathToBackups, newSetName, resultDescription);
                }
                catch (Exception ex)
                {
                    TempData.InsertTempData("BUDR-Error", String.Format("Error processing failure on {0}, {1}", offsiteServerAgentGuid, ex.ToString()), DateTime.Now.AddMonths(6));
                }

                // A null description, such as a log entry without text, falls back to a generic
                // failure text.
                result = resultDescription ?? "Offsite Synthetic Full Failed";
            }
            else
            {
                if (backupClientAgentGuid != null && relativePathToBackups != null && clientAgentGuid != null)
                {
                    // Get the time the script started executing
                    sql = @"SELECT MAX(lastExecTime)
							  FROM scriptStatus
							  WHERE
								agentGuid = @offsiteServerAgentGuid
									AND
								scriptId = @scriptId";
                    cmd = new SqlCommand(sql);
                    cmd.Parameters.Add(new SqlParameter("offsiteServerAgentGuid", offsiteServerAgentGuid));
                    cmd.Parameters.Add(new SqlParameter("scriptId", (int)BackupScriptIds.OffsiteSyntheticFullBackup));
                    // The duration is measured from the last run of the offsite synthetic full script on this server.
                    // When no run exists, start falls back to now and the duration is about 0.
                    DateTime start = (GenericClient.ExecuteScalar(cmd) as DateTime?) ?? DateTime.Now;

                    // Insert backup log
                    BackupLogType logType = (type == BackupType.Volume) ? BackupLogType.VolumeSyntheticFullBackup : BackupLogType.FolderSyntheticFullBackup;
                    // Writes a success row for the backup client and one for the offsite server,
                    // both with result 1 and imageSize 0. It also records the new .tib in
                    // OffsiteContents as relativePath\setName\baseName. For example, "a", "b" and
                    // "c" give "a\b\c".
                    sql = @"INSERT INTO backupLog (agentGuid, eventTime, description, durationSec, statusType, result, imageSize)
									VALUES(@agentGuid, CURRENT_TIMESTAMP, @logMessage, @durationSec, @backupLogType, 1, 0);
								INSERT INTO backupLog (agentGuid, eventTime, description, durationSec, statusType, result, imageSize)
									VALUES(@offsiteServerAgentGuid, CURRENT_TIMESTAMP, @offsiteLogMessage, @durationSec, @backupLogType, 1, 0)
								INSERT INTO OffsiteContents (serverAgentGuid, clientAgentGuid, backupClientAgentGuid, fileName, fileType)
									VALUES(@offsiteServerAgentGuid, @offsiteClientAgentGuid, @agentGuid, @fileName, 'tib');";
                    cmd = new SqlCommand(sql);
                    cmd.Parameters.Add(new SqlParameter("agentGuid", backupClientAgentGuid));
                    cmd.Parameters.Add(new SqlParameter("logMessage", Xlate.Format("Synthetic full backup completed successfully on the offsite server {0}", new AgentName(offsiteServerAgentGuid).DisplayName)));
                    cmd.Parameters.Add(new SqlParameter("backupLogType", logType));
                    cmd.Parameters.Add(new SqlParameter("durationSec", (DateTime.Now - start).TotalSeconds));
                    cmd.Parameters.Add(new SqlParameter("offsiteServerAgentGuid", offsiteServerAgentGuid));
                    cmd.Parameters.Add(new SqlParameter("offsiteLogMessage", Xlate.Format("Synthetic full backup completed successfully for machine {0}", new AgentName(backupClientAgentGuid).DisplayName)));
                    cmd.Parameters.Add(new SqlParameter("offsiteClientAgentGuid", clientAgentGuid));
                    cmd.Parameters.Add(new SqlParameter("fileName", Path.Combine(relativePathToBackups, Path.Combine(newSetName, newBackupTibName))));
                    GenericClient.ExecuteNonQuery(cmd);
                }
                result = "Offsite Synthetic Full Succeeded";
            }
            // clear all syn full details.
            ClearLastBackupSet(offsiteServerAgentGuid);
            // ClearLastBackupSet runs first and deletes the row just finished, so this pass
            // reaches only other rows still flagged in process and does not fail the finished one
            // again.
            MarkAllInProcessAsFailed(offsiteServerAgentGuid, Xlate.Translate("Offsite Synthetic Full still in process after completing an Offsite Synthetic Full."));
            // Runs after the row is deleted, so the finished row no longer counts as a user of its
            // tib id file.
            DeleteLastTibId(managedFilesPath, tibIdRelativePath, backupClientAgentGuid);
            BackupUtilities.ScheduleOffsiteSyntheticFullIfNecessary(offsiteServerAgentGuid);
            return result;
        }

        /// <summary>
        /// Delete the last tib id file if no other processes are using it.
        /// </summary>
        protected static void DeleteLastTibId(string managedFilesPath, string oldTibIdRelativePath, string backupClientAgentGuid)
        {
            if (oldTibIdRelativePath != null)
            {
                // Counts the queue rows of the same backup client that still name this tib id
                // path; the file is deleted only when none remain.
                string sql = @"SELECT COUNT(*) FROM offsiteSyntheticFullQueue
								WHERE
									backupClientAgentGuid = @backupClientAgentGuid
										AND
									tibIdPath = @tibIdPath";
                int remaining = Convert.ToInt32(GenericClient.ExecuteScalar(new SqlCommand(sql)
                {
                    Parameters =
						{
							new SqlParameter("backupClientAgentGuid", backupClientAgentGuid),
							new SqlParameter("tibIdPath", oldTibIdRelativePath)
						}
                }));

                if (remaining == 0)
                {
                    string oldTibIdPath = Path.Combine(managedFilesPath, oldTibIdRelativePath);
                    // Delete errors are ignored, and File.Delete does not throw when the file is
                    // already gone.
                    try
                    {
                        File.Delete(oldTibIdPath);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the in-process row with the smallest dateQueuedUp for the server. Rows sharing
        /// that date are all deleted, and if nothing is in process nothing happens.
        /// </summary>
        public static void ClearLastBackupSet(string offsiteServerAgentGuid)
        {
            string sql = @"DELETE FROM offsiteSyntheticFullQueue
								WHERE
									serverAgentGuid = @offsiteServerAgentGuid
										AND
									inProcess = 1
										AND
									dateQueuedUp = (SELECT MIN(dateQueuedUp) FROM offsiteSyntheticFullQueue
													WHERE
														serverAgentGuid = @offsiteServerAgentGuid
															AND
														inProcess = 1)";

            GenericClient.ExecuteNonQuery(new SqlCommand(sql)
            {
                Parameters =
				{
					new SqlParameter("offsiteServerAgentGuid", offsiteServerAgentGuid)
				}
            });
        }

        /// <summary>
        /// Runs HandleFailure with the same message for every in-process row of the server; neither
        /// this method nor HandleFailure changes inProcess.
        /// </summary>
        public static void MarkAllInProcessAsFailed(string offsiteServerAgentGuid, string errorMessage)
        {
            string sql = @"SELECT CONVERT(varchar(26), clientAgentGuid) AS clientAgentGuid, 
							 CONVERT(varchar(26), backupClientAgentGuid) AS backupClientAgentGuid, 
							 relativePathToBackups, newSetName
							 FROM offsiteSyntheticFullQueue 
							 WHERE serverAgentGuid = @agentGuid AND inProcess = 1 ";
            SqlCommand cmd = new SqlCommand(sql);
            cmd.Parameters.Add(new SqlParameter("agentGuid", offsiteServerAgentGuid));
            string clientAgentGuid = null;
            string relativePath = null;
            string setName = null;
            string backupClientAgentGuid = null;

            DataTable results = GenericClient.ExecuteDataTable(cmd);
            foreach (DataRow row in results.Rows)
            {
                clientAgentGuid = Convert.ToString(row["clientAgentGuid"]);
                relativePath = Convert.ToString(row["relativePathToBackups"]);
                setName = Convert.ToString(row["newSetName"]);
                backupClientAgentGuid = Convert.ToString(row["backupClientAgentGuid"]);

                // Each row's error is logged on its own, so one bad row does not stop the rest.
                try
                {
                    HandleFailure(offsiteServerAgentGuid, clientAgentGuid, backupClientAgentGuid, relativePath, setName, errorMessage);
                }
                catch (Exception ex)
                {
                    TempData.InsertTempData("BUDR-Error", String.Format("Error processing failure on {0}, {1}", offsiteServerAgentGuid, ex.ToString()), DateTime.Now.AddMonths(6));
                }
            }
        }

        /// <summary>
        /// Called when failed results are returned, but we're not going to resend it (otherwise, it's a new attempt)
        /// </summary>
        protected static void HandleFailure(string offsiteServerAgentGuid, string offsiteClientAgentGuid, string backupClientAgentGuid, string relativePathToBackups, string newSetNameToRemove, string errorMessage)
        {

            // The ignore list is every valid set of the backup client except the failed one; this
            // matches the messages below, which say the full file will be transferred.
            List<string> ignoreList = BackupUtilities.GetValidBackupSets(backupClientAgentGuid);
            ignoreList.Remove(newSetNameToRemove);

            string missingContentsPath = BackupUtilities.getMissingOffsiteContentsPathFromDirectoryPath(offsiteClientAgentGuid, backupClientAgentGuid);

            string offsiteMessage = Xlate.Format("Synthetic Full Backup failed during set {0} on the offsite server {1}. The full file will be transferred to the offsite server.", newSetNameToRemove, new AgentName(offsiteServerAgentGuid).DisplayName);
            string clientMessage = Xlate.Format("Synthetic Full Backup failed during set {0} for machine {1}. The full file will be transferred.", newSetNameToRemove, new AgentName(backupClientAgentGuid).DisplayName);
            // The error text is appended only when there is one, so null and empty give the bare
            // message.
            if (!String.IsNullOrEmpty(errorMessage))
            {
                offsiteMessage += " " + Xlate.Format("The error received was: {0}", errorMessage);
                clientMessage += " " + Xlate.Format("The error received was: {0}", errorMessage);
            }

            // The row for the backup client gets the message that names the offsite server, and
            // the row for the offsite server gets the one that names the machine, the same pairing
            // as the success log in Finish.
            string sql = @"	INSERT INTO backupLog (agentGuid, eventTime, description, durationSec, statusType, result, imageSize)
									VALUES(@agentGuid, CURRENT_TIMESTAMP, @errorMessage, 0, 14, 0, 0);
								INSERT INTO backupLog (agentGuid, eventTime, description, durationSec, statusType, result, imageSize)
									VALUES(@offsiteServerAgentGuid, CURRENT_TIMESTAMP, @offsiteErrorMessage, 0, 14, 0, 0);";
            SqlCommand cmd = new SqlCommand(sql);
            cmd.Parameters.Add(new SqlParameter("agentGuid", backupClientAgentGuid));
            cmd.Parameters.Add(new SqlParameter("errorMessage", offsiteMessage));
            cmd.Parameters.Add(new SqlParameter("offsiteServerAgentGuid", offsiteServerAgentGuid));
            cmd.Parameters.Add(new SqlParameter("offsiteErrorMessage", clientMessage));

            GenericClient.ExecuteNonQuery(cmd);

            // An ignore-list script is built and scheduled on both the offsite server and the
            // offsite client; the bool is true only for the server.
            string[] agentGuids = new string[] { offsiteServerAgentGuid, offsiteClientAgentGuid };
            foreach (string agentGuid in agentGuids)
            {
                Scripts.AddToIgnoreListScript script = new BudrLib.Scripts.AddToIgnoreListScript(agentGuid,
                    agentGuid == offsiteServerAgentGuid, null, null,
                    backupClientAgentGuid,
                    ignoreList, missingContentsPath);
                script.CreateScript();
                script.ScheduleOn(agentGuid);
            }

            // The transaction covers only the two updates. It is committed only when a later entry
            // is found; otherwise it is disposed uncommitted, which rolls it back.
            using (SqlConnection conn = Pridavex.SB.ServerInclude.DatabaseUtilities.OpenConnection())
            {
                using (SqlTransaction tran = conn.BeginTransaction())
                {
                    // Finds the queued entry whose oldSetName is the failed set, meaning the next
                    // backup that was to be built on it.
                    sql = @"SELECT dateQueuedUp FROM offsiteSyntheticFullQueue WHERE 
							 serverAgentGuid = @serverAgentGuid AND 
							 clientAgentGuid = @clientAgentGuid AND 
							 backupClientAgentGuid = @backupClientAgentGuid AND
							 oldSetName = @newSetNameToRemove";
                    cmd = new SqlCommand(sql, conn, tran);
                    cmd.Parameters.Add(new SqlParameter("serverAgentGuid", offsiteServerAgentGuid));
                    cmd.Parameters.Add(new SqlParameter("clientAgentGuid", offsiteClientAgentGuid));
                    cmd.Parameters.Add(new SqlParameter("backupClientAgentGuid", backupClientAgentGuid));
                    cmd.Parameters.Add(new SqlParameter("newSetNameToRemove", newSetNameToRemove));
                    DateTime? nextBackupAfterFailed = GenericClient.ExecuteScalar(cmd) as DateTime?;
                    if (nextBackupAfterFailed != null)
                    {
                        // change future full dependant backups into new full backups
                        sql = @"UPDATE offsiteSyntheticFullQueue SET needsFull = 1 WHERE 
							 serverAgentGuid = @serverAgentGuid AND 
							 clientAgentGuid = @clientAgentGuid AND 
							 backupClientAgentGuid = @backupClientAgentGuid AND
							 dateQueuedUp = @nextBackupAfterFailed AND 
							 oldSetName = @newSetNameToRemove";
                        cmd = new SqlCommand(sql, conn, tran);
                        cmd.Parameters.Add(new SqlParameter("serverAgentGuid", offsiteServerAgentGuid));
                        cmd.Parameters.Add(new SqlParameter("clientAgentGuid", offsiteClientAgentGuid));
                        cmd.Parameters.Add(new SqlParameter("backupClientAgentGuid", backupClientAgentGuid));
                        cmd.Parameters.Add(new SqlParameter("nextBackupAfterFailed", nextBackupAfterFailed.Value));
                        cmd.Parameters.Add(new SqlParameter("newSetNameToRemove", newSetNameToRemove));
                        cmd.ExecuteNonQuery();

                        // Holds back every entry of the same client and relative path queued at or
                        // after that entry. Example: entries queued at 10:00, 11:00 and 12:00 with
                        // the match at 11:00 leave only 10:00 ready.
                        sql = @"UPDATE offsiteSyntheticFullQueue SET readyToGo = 0 WHERE 
							 serverAgentGuid = @serverAgentGuid AND 
							 clientAgentGuid = @clientAgentGuid AND 
							 backupClientAgentGuid = @backupClientAgentGuid AND
							 dateQueuedUp >= @nextBackupAfterFailed AND 
							 relativePathToBackups = @relativePathToBackups";
                        cmd = new SqlCommand(sql, conn, tran);
                        cmd.Parameters.Add(new SqlParameter("serverAgentGuid", offsiteServerAgentGuid));
                        cmd.Parameters.Add(new SqlParameter("clientAgentGuid", offsiteClientAgentGuid));
                        cmd.Parameters.Add(new SqlParameter("backupClientAgentGuid", backupClientAgentGuid));
                        cmd.Parameters.Add(new SqlParameter("nextBackupAfterFailed", nextBackupAfterFailed.Value));
                        cmd.Parameters.Add(new SqlParameter("relativePathToBackups", relativePathToBackups));
                        cmd.ExecuteNonQuery();

                        tran.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// Reads backupDataDir.xml from the audit folder and returns the size of the first
        /// non-directory entry named volBackup.tib or folderBackup.tib. It returns 0 when that
        /// entry has no size and -1 when there is no such entry; parser errors become a
        /// BackupException.
        /// </summary>
        private static long GetOffsiteSyntheticBackupSize(string auditDirectory, BackupType type)
        {
            string dirListingFile = Path.Combine(auditDirectory, "backupDataDir.xml");
            string backupFileToLookFor = (type == BackupType.Volume) ? "volBackup.tib" : "folderBackup.tib";
            DirectoryListingParser dirlisting = null;
            try
            {
                dirlisting = new DirectoryListingParser(dirListingFile);
            }
            catch (DirectoryListingParserException ex)
            {
                throw new BackupException(Xlate.Format("Failed to read backup directory. The client retrieved the following error: {0}", ex.Message));
            }

            foreach (DirectoryListing dirInfo in dirlisting.DirectoryListings)
            {
                if (!dirInfo.IsADirectory && dirInfo.FileName == backupFileToLookFor)
                {
                    return dirInfo.FileSize ?? 0;
                }
            }
            return -1; // didn't find it!
        }
    }
}
