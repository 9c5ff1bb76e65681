/*
 * Tests backup bookkeeping. AcronisLogReader turns an XML log of event messages into a
 * BackupLogEntry with a status, texts and an archive index. BackupJob and VerifyJob read the logs
 * in an agent's Audit folder under the server's profile directory and record the results in
 * backupStatus and backupLog. They then keep each log under a name stamped with the backup's
 * completion time. Log builds log documents from message strings and Write puts them in temporary
 * files. SeedFinishedFullBackup resets one agent's rows and creates a fresh profile folder holding
 * a finished full volume backup. The last tests check BackupUtilities.DetermineLogType and the
 * backupFacts job answered through PageHost.
 */
using System;
using System.IO;
using BudrLib;
using Xunit;

namespace Pridavex.Tests
{
    public class BackupJobTests
    {
        private const string Agent = "600000001";

        /// <summary>
        /// Wraps each message, in order, in an event element under log. Messages are inserted
        /// without escaping, so the test strings contain no quotes or angle brackets.
        /// </summary>
        private static string Log(params string[] messages)
        {
            string xml = "<log>";
            foreach (string message in messages)
            {
                xml += "<event message=\"" + message + "\"/>";
            }
            return xml + "</log>";
        }

        private static string Write(string text)
        {
            // Each call creates a new temporary file, so a reader never sees another test's log.
            string path = Path.GetTempFileName();
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// The archive index the reader finds in the log is returned through index, and -1 when the
        /// log has none.
        /// </summary>
        private static BackupLogEntry ReadBackup(string xml, out int index)
        {
            BackupLogEntry entry;
            new AcronisLogReader(Agent, Write(xml)).ReadBackupLog(out entry, out index);
            return entry;
        }

        /// <summary>
        /// Seeds an agent with backup installed, a finished full volume backup and its Audit folder;
        /// returns the Audit folder.
        /// </summary>
        private static string SeedFinishedFullBackup()
        {
            // A unique folder per call, so Audit files never carry over between tests, even though
            // the database rows are shared.
            string profiles = Path.Combine(Path.GetTempPath(), "budr-profiles-" + Guid.NewGuid().ToString("N"));
            string audit = Path.Combine(Path.Combine(profiles, Agent), "Audit");
            Directory.CreateDirectory(audit);
            // Clears the agent's rows in each table the jobs read or write. backupStatus is keyed
            // by backupParamsId 601 instead, so it is cleared on the next line.
            foreach (string table in new[] { "backupParams", "backupLog", "scriptStatus", "scriptAssignment", "backupVol" })
            {
                Db.Execute("DELETE FROM " + table + " WHERE agentGuid = @a", "a", Agent);
            }
            Db.Execute("DELETE FROM backupStatus WHERE backupParamsId = 601");
            // Both tables are emptied, so the single 'srv' row is the only one and points
            // userProfiles at the new folder.
            Db.Execute("DELETE FROM serverInfo; DELETE FROM siteParams");
            Db.Execute("INSERT INTO siteParams (serverName, VSAVersion) VALUES ('srv', 6000000)");
            Db.Execute("INSERT INTO serverInfo (serverName, userProfiles) VALUES ('srv', @p)", "p", profiles);
            // backupParamsId 601 ties these parameters to the backupStatus rows. Some tests change
            // this row before running a job, as with fullFldrCnt.
            Db.Execute("INSERT INTO backupParams (agentGuid, backupParamsId, imageLoc, autoVerifyVol, fullBackupCnt, postCondition) VALUES (@a, 601, '\\\\nas\\img', 1, 0, 1)", "a", Agent);
            // The statusType 0 row is the one the first test reads back. Its start and completion
            // are 30 minutes apart, which gives the 1800 seconds expected in backupLog.
            Db.Execute("INSERT INTO backupStatus (backupParamsId, statusType, backupType, startTime, completeTime, fullBakIndex) VALUES (601, 0, 'ful', '2024-01-01 01:00', '2024-01-01 01:30', 1)");
            // Archive index 1, then a succeeded line. The job result, backupIndex and archiveIndex
            // are all expected to read 1.
            File.WriteAllText(Path.Combine(audit, "volBackupLog.xml"), Log("Archive index: 1", "01:30 === Backup operation succeeded"));
            // A single tib of 1073741824 bytes, which the job is expected to record as imageSize.
            File.WriteAllText(Path.Combine(audit, "backupDataDir.xml"),
                "<directory name=\"x\" freeBytesAvailable=\"500000000000\"><file name=\"volBackup.tib\" fileSize=\"1073741824\"/></directory>");
            return audit;
        }

        [Fact]
        public void BackupJobRecordsAFinishedFullBackupOnceAndSchedulesItsVerify()
        {
            string audit = SeedFinishedFullBackup();
            // An older folder backup does not keep the volume logs from before the oldest volume tib.
            Db.Execute("INSERT INTO backupStatus (backupParamsId, statusType, backupType, startTime, completeTime, fullBakIndex) VALUES (601, 2, 'ful', '2023-06-01 01:00', '2023-06-01 01:30', 1)");
            // A volume log kept under an earlier date. The job is expected to delete it.
            File.WriteAllText(Path.Combine(audit, "volBackupLog2023.12.01_01.30.00.xml"), Log("Backup succeeded"));

            // Reads volBackupLog.xml, updates the 601 status row, writes one backupLog row, keeps
            // the log under its completion time and assigns script 190.
            BackupJob job = BackupJob.CreateFromBackupLog(Agent);

            Assert.True(job.Succeeded, job.LogDetails);
            Assert.False(File.Exists(Path.Combine(audit, "volBackupLog2023.12.01_01.30.00.xml")));
            System.Data.DataRow status = Db.Table("SELECT result, backupIndex, archiveIndex, imageSize FROM backupStatus WHERE backupParamsId = 601 AND statusType = 0").Rows[0];
            Assert.Equal(new object[] { 1, 1, 1, 1073741824L }, new object[] { Convert.ToInt32(status[0]), Convert.ToInt32(status[1]), Convert.ToInt32(status[2]), Convert.ToInt64(status[3]) });
            System.Data.DataRow log = Db.Table("SELECT statusType, result, durationSec FROM backupLog WHERE agentGuid = @a", "a", Agent).Rows[0];
            Assert.Equal(new[] { 0, 1, 1800 }, new[] { Convert.ToInt32(log[0]), Convert.ToInt32(log[1]), Convert.ToInt32(log[2]) });
            // The kept name is the completion time 2024-01-01 01:30 in yyyy.MM.dd_HH.mm.ss form.
            Assert.True(File.Exists(Path.Combine(audit, "volBackupLog2024.01.01_01.30.00.xml")));
            Assert.Equal(1, Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM scriptAssignment WHERE agentGuid = @a AND scriptId = 190", "a", Agent)));

            // The completion script reported twice: the second call neither reads the log again nor crashes.
            Db.Execute("INSERT INTO scriptStatus (agentGuid, scriptId, lastExecTime) VALUES (@a, 178, '2024-01-01 01:31')", "a", Agent);
            Db.Execute("INSERT INTO scriptStatus (agentGuid, scriptId, lastExecTime) VALUES (@a, 178, '2024-01-01 01:32')", "a", Agent);
            // The repeat call reports no success and adds no second backupLog row.
            Assert.False(BackupJob.CreateFromBackupLog(Agent).Succeeded);
            Assert.Equal(1, Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM backupLog WHERE agentGuid = @a", "a", Agent)));
        }

        [Fact]
        public void VerifyJobSetsTheVerifyResultOfTheLatestBackup()
        {
            string audit = SeedFinishedFullBackup();
            // Marks the backup as succeeded with archive and backup index 1 before the verify
            // result is read.
            Db.Execute("UPDATE backupStatus SET result = 1, archiveIndex = 1, backupIndex = 1 WHERE backupParamsId = 601");
            File.WriteAllText(Path.Combine(audit, "verifyLog.xml"), Log("The archive was successfully verified"));

            // Reads verifyLog.xml, sets verifyResult on the status row, writes a backupLog row of
            // statusType 10 and keeps the log as volVerifyLog.
            VerifyJob job = VerifyJob.CreateFromVerifyLog(Agent);

            Assert.True(job.Succeeded, job.LogDetails);
            Assert.Equal(1, Convert.ToInt32(Db.Scalar("SELECT verifyResult FROM backupStatus WHERE backupParamsId = 601")));
            Assert.Equal(10, Convert.ToInt32(Db.Scalar("SELECT statusType FROM backupLog WHERE agentGuid = @a", "a", Agent)));
            // The kept name uses the backup's completion time, 01:30, rather than a verify time.
            Assert.True(File.Exists(Path.Combine(audit, "volVerifyLog2024.01.01_01.30.00.xml")));

            // The completion script reported twice: the second call neither reads the log again nor crashes.
            Db.Execute("INSERT INTO scriptStatus (agentGuid, scriptId, lastExecTime) VALUES (@a, 212, '2024-01-01 01:31')", "a", Agent);
            Db.Execute("INSERT INTO scriptStatus (agentGuid, scriptId, lastExecTime) VALUES (@a, 212, '2024-01-01 01:32')", "a", Agent);
            // As with the backup, the repeat reports no success and adds no second backupLog row.
            Assert.False(VerifyJob.CreateFromVerifyLog(Agent).Succeeded);
            Assert.Equal(1, Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM backupLog WHERE agentGuid = @a", "a", Agent)));
        }

        [Fact]
        public void FailedFolderSyntheticFullDropsItsSetsUntilTheLastGoodOneIsFirst()
        {
            string audit = SeedFinishedFullBackup();
            Db.Execute("UPDATE backupParams SET fullFldrCnt = 0 WHERE agentGuid = @a", "a", Agent);
            // Three folder sets: index 3 succeeded, index 2 failed, and index 1 is a synthetic
            // full with no result yet.
            Db.Execute("INSERT INTO backupStatus (backupParamsId, statusType, backupType, startTime, completeTime, fullBakIndex, result) VALUES (601, 2, 'ful', '2024-01-02 01:00', '2024-01-02 01:30', 3, 1)");
            Db.Execute("INSERT INTO backupStatus (backupParamsId, statusType, backupType, startTime, completeTime, fullBakIndex, result) VALUES (601, 2, 'ful', '2024-01-03 01:00', '2024-01-03 01:30', 2, 0)");
            Db.Execute("INSERT INTO backupStatus (backupParamsId, statusType, backupType, startTime, completeTime, fullBakIndex) VALUES (601, 2, 'syn', '2024-01-04 01:00', '2024-01-04 01:30', 1)");
            // A prep log with CaughtException makes the synthetic full fail.
            File.WriteAllText(Path.Combine(audit, "SyntheticPrepLog.js"), "{\"CaughtException\": \"disk error\"}");

            Assert.False(BackupJob.CreateFromBackupLog(Agent).Succeeded);
            // The good set, seeded at index 3, must end up at index 1 once the sets ahead of it
            // are dropped. The scalar assumes exactly one successful folder row remains.
            Assert.Equal(1, Convert.ToInt32(Db.Scalar("SELECT fullBakIndex FROM backupStatus WHERE backupParamsId = 601 AND statusType = 2 AND result = 1")));
        }

        [Fact]
        public void BackupLogSuccessStopsAtTheSuccessLineWithTheIndexReadBeforeIt()
        {
            int index;
            // Pit number 3 is read before the success line. 'Archive index: none' does not replace
            // it, and the index 7 and the failure after the success line are ignored. A success
            // leaves EntryText null.
            BackupLogEntry entry = ReadBackup(Log("Pit number: 3", "Archive index: none", "12:00 === Backup operation succeeded", "Archive index: 7", "Operation failed"), out index);

            Assert.Equal(BackupStatus.Succeeded, entry.Status);
            Assert.Equal(3, index);
            Assert.Null(entry.EntryText);
        }

        [Theory]
        [InlineData("incremental", BackupStatus.SucceededButIncrementalRanAsFull)]
        [InlineData("differential", BackupStatus.SucceededButDifferentialRanAsFull)]
        public void BackupLogWarningOfAFullMarksThePartialAsRanAsFull(string partial, BackupStatus expected)
        {
            int index;
            // The warning line turns a success into ran-as-full for the named partial kind. With
            // no index line, index stays -1.
            BackupLogEntry entry = ReadBackup(Log("Warning: Full backup creation is started instead of " + partial, "Backup succeeded"), out index);

            Assert.Equal(expected, entry.Status);
            Assert.Equal(-1, index);
        }

        [Fact]
        public void BackupLogFailureNamesTheLastFailedLineAfterTheLastWriteError()
        {
            int index;
            // EntryText joins the write error with the last failed line after "=== ", so 'Connect
            // failed' is passed over. The details end with the path taken from the
            // folder-not-found line.
            BackupLogEntry entry = ReadBackup(Log("Write error on sector 5", "Source folder not found: D:\\Data", "Connect failed at attempt 1", "x === Operation failed: access denied", "Cleaning up"), out index);

            Assert.Equal(BackupStatus.Failed, entry.Status);
            Assert.Equal("Write error on sector 5 - Operation failed: access denied", entry.EntryText);
            Assert.EndsWith("rights to the path - : D:\\Data", entry.DetailsText);
        }

        [Fact]
        public void BackupLogWithAFullDiskFailsEvenWhenItSucceeds()
        {
            int index;
            // A full-disk line makes the run fail even though a success line follows, and the
            // index read earlier is still returned.
            BackupLogEntry entry = ReadBackup(Log("Archive index: 2", "The disk is full", "Backup succeeded"), out index);

            Assert.Equal(BackupStatus.Failed, entry.Status);
            Assert.Equal("The disk is full", entry.EntryText);
            Assert.Equal(2, index);
        }

        [Fact]
        public void MissingLogIsNoLogFileAndBrokenLogIsAnInterruptedRun()
        {
            int index;
            BackupLogEntry entry;
            // A missing file sets NoLogFile and leaves EntryText null.
            new AcronisLogReader(Agent, Path.Combine(Path.GetTempPath(), "no-such-log.xml")).ReadBackupLog(out entry, out index);
            Assert.True(entry.NoLogFile);
            Assert.Null(entry.EntryText);

            // A truncated document is not treated as a missing log. It fails as an interrupted
            // run.
            entry = ReadBackup("<log><event", out index);
            Assert.False(entry.NoLogFile);
            Assert.Equal(BackupStatus.Failed, entry.Status);
            Assert.Equal("Backup process was interrupted and did not complete", entry.EntryText);
        }

        [Fact]
        public void VerifyLogSucceedsOnlyWhenVerifiedAndOtherwiseNamesTheFailure()
        {
            BackupLogEntry entry;
            // A success phrase anywhere makes the verify succeed, despite the earlier failure
            // line.
            new AcronisLogReader(Agent, Write(Log("Verification failed: CRC", "The archive was successfully verified"))).ReadVerifyLog(out entry);
            Assert.Equal(BackupStatus.Succeeded, entry.Status);

            // With no success phrase, the run fails and EntryText is the failure line.
            new AcronisLogReader(Agent, Write(Log("Verification FAILED: CRC", "Done"))).ReadVerifyLog(out entry);
            Assert.Equal(BackupStatus.Failed, entry.Status);
            Assert.Equal("Verification FAILED: CRC", entry.EntryText);
        }

        [Theory]
        [InlineData(BackupType.Volume, BackupFullOrPartial.Full, BackupStatus.SucceededButDifferentialRanAsFull, BackupLogType.VolumePartialRanAsFull)]
        [InlineData(BackupType.Volume, BackupFullOrPartial.Full, BackupStatus.SucceededButIncrementalRanAsFull, BackupLogType.VolumePartialRanAsFull)]
        [InlineData(BackupType.Folder, BackupFullOrPartial.Full, BackupStatus.SucceededButDifferentialRanAsFull, BackupLogType.FolderPartialRanAsFull)]
        [InlineData(BackupType.Volume, BackupFullOrPartial.Full, BackupStatus.Failed, BackupLogType.VolumeFullBackup)]
        [InlineData(BackupType.Volume, BackupFullOrPartial.SyntheticFull, BackupStatus.Succeeded, BackupLogType.VolumeSyntheticFullBackup)]
        [InlineData(BackupType.Volume, BackupFullOrPartial.Differential, BackupStatus.Succeeded, BackupLogType.VolumeDifferentialBackup)]
        [InlineData(BackupType.Folder, BackupFullOrPartial.Incremental, BackupStatus.Succeeded, BackupLogType.FolderIncrementalBackup)]
        public void DetermineLogTypeByTypeKindAndStatus(BackupType type, BackupFullOrPartial kind, BackupStatus status, BackupLogType expected)
        {
            // Either ran-as-full status maps to the partial-ran-as-full type for its backup type.
            // A failed full still maps to the plain full type, and the other rows follow the type
            // and kind.
            Assert.Equal(expected, BackupUtilities.DetermineLogType(type, kind, status));
        }

        [Fact]
        public void BackupFactsJobAnswersFromTheAgentsRows()
        {
            // bare has no rows in any of the tables, so every fact for it is False or empty.
            const string bare = "600000002";
            foreach (string table in new[] { "backupParams", "offsiteSrvr", "offsiteClient" })
            {
                Db.Execute("DELETE FROM " + table + " WHERE agentGuid IN (@a, @b)", "a", Agent, "b", bare);
                // One row in each of the three tables is enough for all three flags to read True
                // in Agent's answer.
                Db.Execute("INSERT INTO " + table + " (agentGuid) VALUES (@a)", "a", Agent);
            }
            Db.Execute("DELETE FROM backupPassLog WHERE agentGuidProtected IN (@a, @b)", "a", Agent, "b", bare);
            // Two passwords with different times. The answer gives 'new', the later one.
            Db.Execute("INSERT INTO backupPassLog (agentGuidProtected, backupPass, eventTime) VALUES (@a, 'new', '2024-06-01')", "a", Agent);
            Db.Execute("INSERT INTO backupPassLog (agentGuidProtected, backupPass, eventTime) VALUES (@a, 'old', '2024-01-01')", "a", Agent);

            // The reply ends with one line of key=value facts, so only its ending is compared.
            Assert.EndsWith("\nlicensed=True offsiteServer=True localServer=True password=new\n", PageHost.Current.Request("GET", "Jobs.ashx?job=backupFacts&agentGuid=" + Agent, null));
            Assert.EndsWith("\nlicensed=False offsiteServer=False localServer=False password=\n", PageHost.Current.Request("GET", "Jobs.ashx?job=backupFacts&agentGuid=" + bare, null));
        }
    }
}
