/*
 * Processes the result of an Acronis verify run for one agent and records it. CreateFromVerifyLog
 * drives the steps in order: read the newest full backup's indices, parse verifyLog.xml from the
 * audit directory into m_logEntry, store the pass/fail result in backupStatus, then schedule a
 * post script and insert a backupLog row. Any exception is turned into a failed log entry and a
 * saved VerifyFailureAlert, so the same closing steps still run. The methods share state through
 * the inherited fields m_logEntry, m_type, m_parameters and the start and complete times, and the
 * finally block acts only once m_logEntry is set.
 */
using Pridavex.SB.VSAInterop;
using Pridavex.SB.VSAInterop.DB;
using Pridavex.SB.VSAInterop.Scheduler;
using Pridavex.Utility.Globalization;
using BudrLib.Alerts;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;

namespace BudrLib
{
    /// <summary>
    /// Both constructors are private, so instances are built only inside CreateFromVerifyLog.
    /// </summary>
    public class VerifyJob : AcronisJob
    {
        /// <summary>
        /// User-facing failure messages, translated by the static constructor when the type is
        /// first used, so the catch block only has to pick one.
        /// </summary>
        protected static readonly String c_noLogFile;
        protected static readonly String c_failedToParseVerify;
        protected static readonly String c_encounteredFailureParsing;
        protected static readonly String c_acronisError;
        protected static readonly String c_unknownError;

        //---------------------------------------------------
        static VerifyJob()
        {
            c_noLogFile = Xlate.Translate("No log file was collected for this verify event. It is likely that the Acronis process crashed.");
            c_failedToParseVerify = Xlate.Translate("There was an error parsing the verify log for this machine.");
            c_encounteredFailureParsing = Xlate.Translate("Additionally, there was an error parsing additional verify results for this machine.");
            c_acronisError = Xlate.Translate("Acronis encountered an error during the verify process.");
            c_unknownError = Xlate.Translate("An unknown error occurred.");
        }

        //
        // Constructor
        //
        private VerifyJob(string agentGuid, BackupLogEntry entry)
            : base(agentGuid, entry)
        {
        }

        private VerifyJob(string agentGuid)
            : base(agentGuid)
        {
        }

        //---------------------------------------------------
        public static VerifyJob CreateFromVerifyLog(String agentGuid)
        {
            // Declared outside the try so the catch and finally blocks can see it; it stays null
            // only if the constructor itself throws.
            VerifyJob job = null;

            try
            {
                job = new VerifyJob(agentGuid);

                // Avoid any race conditions that could occur
                if (BackupUtilities.CheckIfThisIsSecondCall(agentGuid, BackupScriptIds.VerifyDone))
                    return job;

                // 1: Get info from latest backup to know where to look
                job.ReadLatestBackupInformation();

                // 2: Parse out all the information from the verify job log XML
                job.ReadAndCleanupVerifyLog();

                // 4: Do further processing if the verify succeeded
                job.ProcessSuccessfulVerify();

                // Reached only when no earlier step threw; a failed verify throws
                // AcronisFailureException inside ReadAndCleanupVerifyLog, so the later steps are
                // skipped for it.
                job.HandleSyntheticFull();
            }
            catch (Exception exc)
            {
                // Create a job log entry with information from the parsing failure.
                string exceptionMessage = null;
                // Filled only for exception types with no dedicated message, and later appended to
                // the entry's details.
                List<String> detailsMessages = new List<String>();

                if (exc is AcronisFailureException)
                    exceptionMessage = c_acronisError;
                else if (exc is NoLogException)
                    exceptionMessage = c_noLogFile;
                else if (exc is BackupException)
                    exceptionMessage = exc.Message;
                else
                {
                    // A null m_logEntry means the verify log was never parsed, so the headline
                    // says parsing failed. Otherwise the parsed entry keeps its own headline and
                    // the failure is only noted in the details. For example, a SqlException from
                    // UpdateBackupStatusWithVerifyResult arrives after the log was read, so it
                    // gives details of c_encounteredFailureParsing followed by the SQL message.
                    if (job == null || job.m_logEntry == null) // Parsing failed for something other than the verify failing
                    {
                        exceptionMessage = c_failedToParseVerify;
                    }
                    else
                        detailsMessages.Add(c_encounteredFailureParsing);

                    detailsMessages.Add(exc.Message);
                }

                BackupLogEntry logEntry = (job == null ? null : job.m_logEntry);

                if (logEntry == null)
                    logEntry = new BackupLogEntry();

                logEntry.Status = BackupStatus.Failed;
                // An existing headline wins, then the chosen exception message, then the
                // unknown-error text. So an AcronisFailureException on a parsed entry that already
                // has text keeps the log's own wording, not c_acronisError.
                logEntry.EntryText = logEntry.EntryText ?? exceptionMessage ?? c_unknownError;
                foreach (string message in detailsMessages)
                    logEntry.AddDetailsText(message);

                // job is null here only when the constructor threw, so a new job is built around
                // the fallback entry.
                if (job == null)
                    job = new VerifyJob(agentGuid, logEntry);
                else
                    job.m_logEntry = logEntry;

                // At this point job.m_logEntry is logEntry, so the alert carries the final
                // headline and all accumulated details.
                VerifyFailureAlert alert = new VerifyFailureAlert(agentGuid, job.m_type, logEntry.EntryText, job.m_logEntry.DetailsText);
                alert.Save();
            }
            finally
            {
                // This block runs on success and on the failure path that builds a fallback entry;
                // the early return after the second-call check has no log entry and writes nothing.
                if (job != null && job.m_logEntry != null)
                {
                    // 10: Alert the system that the verify has taken place
                    job.SchedulePostScript(); // Do this first in case InsertBackupLog fails

                    // 11: Insert a record into backupLog to mark this verify as having happened
                    job.InsertBackupLog();
                }
            }
            // The job is returned on every path. After a failure it holds the failed entry; after
            // the second-call check it has no entry and nothing was written.
            return job;
        }

        //---------------------------------------------------
        protected override void ReadLatestBackupInformation()
        {
            // The base values are loaded first, and this override then replaces only the two
            // indices.
            base.ReadLatestBackupInformation();
            
            // Find the Acronis index and TIB file index of the full backup (we don't care about the last backup since we are verifying the latest full)
            string findIndicesSql = "SELECT TOP 1 archiveIndex, backupIndex FROM backupStatus WHERE statusType = @statusType AND fullBakIndex = 1 " +
                                    " AND backupParamsId = @backupParamsId ORDER BY completeTime DESC";
            // The statusType picks volume (0) or folder (2) backup rows by job type. Only the newest
            // row with fullBakIndex = 1 is read. With no row, both indices keep their earlier
            // values.
            DataTable resultsTable = GenericClient.ExecuteDataTable(
                new SqlCommand(findIndicesSql)
                {
                    Parameters = 
                    { 
                        new SqlParameter("statusType", m_type == BackupType.Volume ? (int)BackupLogType.VolumeFullBackup : (int)BackupLogType.VolumeIncrementalBackup),
                        new SqlParameter("backupParamsId", m_parameters.Id)
                    }
                });

            if (resultsTable.Rows.Count > 0)
            {
                // A NULL in either column makes Convert.ToInt32 throw, which CreateFromVerifyLog
                // reports through its generic exception branch.
                m_lastTibIndex = Convert.ToInt32(resultsTable.Rows[0]["archiveIndex"]);
                m_acronisArchiveIndex = Convert.ToInt32(resultsTable.Rows[0]["backupIndex"]);
            }
        }

        //---------------------------------------------------
        protected void ReadAndCleanupVerifyLog()
        {
            // A missing file raises NoLogException, which the caller turns into the no-log
            // message.
            string logPath = Path.Combine(AuditDirectory, "verifyLog.xml");
            if (!File.Exists(logPath))
                throw new NoLogException();

            // Read information from the Acronis log
            AcronisLogReader reader = new AcronisLogReader(m_agentGuid, logPath);
            // From here on m_logEntry is set, so later exceptions are reported as additional
            // failures rather than parse failures.
            reader.ReadVerifyLog(out m_logEntry);

            // Cleanup runs before the result is checked, so a failed verify goes through it too.
            CleanupOldLog(logPath, "Verify");

            // backupStatus is updated for both outcomes before a failure throws, so the failed
            // result is still stored.
            UpdateBackupStatusWithVerifyResult();
            if (m_logEntry.Status == BackupStatus.Failed)
            {
                // Reads the verify start time stored under the verifyStart-<agentGuid> name, to
                // give AnalyseFailure a time window ending now.
                string analyseSql = "SELECT CONVERT(dateTime, tempValue) " +
                                    " FROM tempData WHERE tempName = @tempName";
                SqlCommand analyseCommand = new SqlCommand(analyseSql);
                analyseCommand.Parameters.Add(new SqlParameter("tempName", "verifyStart-" + m_agentGuid));
                Object verifyStartTime = GenericClient.ExecuteScalar(analyseCommand);
                // The type test also skips a missing row or a NULL value, and the failure analysis
                // is then simply not run.
                if (verifyStartTime != null && verifyStartTime is System.DateTime)
                    AnalyseFailure((System.DateTime)verifyStartTime, DateTime.Now, m_logEntry.EntryText);
                // Thrown whether or not the analysis ran; the caller's catch marks the entry
                // failed and raises the alert.
                throw new AcronisFailureException();
            }
        }

        //---------------------------------------------------
        protected void UpdateBackupStatusWithVerifyResult()
        {
            // Only rows with the newest completeTime for this parameter set and status type are
            // updated. If two rows share that time, both get the result. verifyResult is 1 on
            // success and 0 otherwise.
            String updateBackupStatusSql = 
                  "UPDATE backupStatus SET verifyResult = @backupResult \r\n" +
                  "\t\t\t\t  WHERE statusType = @statusType AND backupParamsId = @backupParamsId AND \r\n" +
                  "\t\t\t\t  completeTime IN (SELECT MAX(completeTime) FROM backupStatus \r\n" +
                  "\t\t\t\t  WHERE statusType = @statusType AND backupParamsId = @backupParamsId)";
            GenericClient.ExecuteNonQuery(new SqlCommand(updateBackupStatusSql)
            {
                Parameters =
                {
                    new SqlParameter("backupParamsId", m_parameters.Id),
                    new SqlParameter("backupResult", Succeeded ? 1 : 0), 
                    new SqlParameter("statusType", m_type == BackupType.Volume ? (int)BackupLogType.VolumeFullBackup : (int)BackupLogType.VolumeIncrementalBackup)
                }
            });
        }

        //---------------------------------------------------
        protected void ProcessSuccessfulVerify()
        {
            // No extra processing at this time
        }

        //---------------------------------------------------
        protected void InsertBackupLog()
        {
            // Build up the text for the job log message
            String description;
            // On success the details are shown as warnings; on failure the headline and details
            // follow "Verify failed", joined by " - ".
            if (Succeeded)
            {
                description = Xlate.Translate("Verify completed successfully");
                string warnings = m_logEntry.DetailsText;
                if (warnings.Length > 0)
                    description += " - " + Xlate.Translate("WARNING") + ": " + warnings;
            }
            else
            {
                description = Xlate.Translate("Verify failed") + " - " + m_logEntry.EntryText;
                string details = m_logEntry.DetailsText;
                if (details.Length > 0)
                    description += " - " + details;
            }

            // Make sure that the description fits into the 1000-character column
            description = description.Substring(0, Math.Min(1000, description.Length));

            // How long did the verify take?
            String durationSql = "SELECT DATEDIFF(second, CONVERT(dateTime, tempValue), CURRENT_TIMESTAMP) " +
                                 " AS verifyDuration FROM tempData WHERE tempName = @tempName";
            SqlCommand durationCommand = new SqlCommand(durationSql);
            durationCommand.Parameters.Add(new SqlParameter("tempName", "verifyStart-" + m_agentGuid));
            Object durationObj = GenericClient.ExecuteScalar(durationCommand);

            // DATEDIFF yields an int, so the unboxing cast works. A NULL value fails the cast, and
            // the swallowed exception leaves the duration at 0.
            int verifyDuration = 0;
            try
            {
                if (durationObj != null)
                    verifyDuration = (int)durationObj;
            }
            catch (Exception) { }
            // Falls back to the job's own times. If both are still DateTime.MinValue the result is
            // 0, because the defaults below are set only after this point.
            if (verifyDuration == 0)
                verifyDuration = (int)(m_completeTime - m_startTime).TotalSeconds;

            string backupLogSql = "INSERT INTO backupLog (agentGuid,eventTime,description,durationSec,statusType,result) " +
                                  " VALUES (@agentGuid,@eventTime,@description,@durationSec,@backupLogType,@backupResult)";
            // These defaults do not reach the insert, which uses DateTime.Now as eventTime.
            if (m_startTime == DateTime.MinValue)
                m_startTime = DateTime.Now;
            if (m_completeTime == DateTime.MinValue)
                m_completeTime = DateTime.Now;

            // The log row uses the verify status types (10 volume, 11 folder), while the
            // backupStatus queries use the status types 0 and 2.
            GenericClient.ExecuteNonQuery(new SqlCommand(backupLogSql)
            {
                Parameters = {
                    new SqlParameter("agentGuid", m_agentGuid),
                    new SqlParameter("eventTime", DateTime.Now),
                    new SqlParameter("description", description),
                    new SqlParameter("durationSec", verifyDuration),
                    new SqlParameter("backupLogType", m_type == BackupType.Volume ? BackupLogType.VolumeVerification : BackupLogType.FolderVerification),
                    new SqlParameter("backupResult", Succeeded ? 1 : 0)
                }
            });
        }

        //---------------------------------------------------
        protected void SchedulePostScript()
        {
            // Post scripts are scheduled only after a volume verify.
            if (m_type != BackupType.Volume) // It was a folder verify run
                return;

            // Without parameters, or with a post script id of 0, nothing is scheduled.
            if (m_parameters == null || m_parameters.PostScriptId == 0)
                return;

            // Success schedules for the Success and SuccessOrFailure conditions, failure schedules
            // for Failure and SuccessOrFailure, and any other condition schedules nothing.
            bool scheduleScript = false;
            if (Succeeded)
                scheduleScript = m_parameters.PostScriptCondition == BackupPostScriptCondition.SuccessOrFailure ||
                                 m_parameters.PostScriptCondition == BackupPostScriptCondition.Success;
            else
                scheduleScript = m_parameters.PostScriptCondition == BackupPostScriptCondition.SuccessOrFailure ||
                                 m_parameters.PostScriptCondition == BackupPostScriptCondition.Failure;

            if (scheduleScript == true)
            {
                // The script is scheduled to run immediately for this agent.
                ClassicScheduler.ScheduleScript(m_parameters.PostScriptId, m_agentGuid, DateTime.Now);
            }
        }
    }
}
