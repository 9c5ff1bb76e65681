/*
 * Tests for offsite replication: status uploads, synthetic-full queue readiness, dispatch and
 * finish, status trees, ignore lists and forced full backups. The constructor rebuilds a small
 * fixture before each test. It uses three agents in group 'offsite', a temporary profile directory
 * registered in serverInfo, and one offsiteClient row linking Client to Server. The Content and
 * Queue helpers seed offsiteContents and offsiteSyntheticFullQueue rows for that same server,
 * client and desk. Count and Column read results back as one number or as flattened text. Uploads
 * go through OffsiteStatus.UpdateStatus via a hand-built ASP.NET worker request, so no web server
 * is needed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Hosting;
using BudrLib;
using BudrLib.Scripts;
using Xunit;

namespace Pridavex.Tests
{
    /// <summary>
    /// xUnit creates a new instance for each fact, so the constructor's reset runs before every
    /// test and m_profiles names a fresh directory each time.
    /// </summary>
    public class OffsiteTests
    {
        private const string Client = "710000001";  // the local server, an offsite client
        private const string Server = "710000009";  // its offsite server
        private const string Desk = "710000002";    // the machine whose backups are replicated
        /// <summary>
        /// Desk-relative backup root, for example 710000002\VolBackup on Windows; it is stored as
        /// relativePathToBackups in queue rows and prefixes every name built by Tib.
        /// </summary>
        private static readonly string Rel = Path.Combine(Desk, "VolBackup");
        private readonly string m_profiles = Path.Combine(Path.GetTempPath(), "offsite-profiles-" + Guid.NewGuid().ToString("N"));

        public OffsiteTests()
        {
            Site.Reset(9050312);
            // The Server and Client Audit folders must exist before any test writes ignore lists,
            // synthetic-full logs or prep logs into them.
            Directory.CreateDirectory(Path.Combine(Path.Combine(m_profiles, Server), "Audit"));
            Directory.CreateDirectory(Path.Combine(Path.Combine(m_profiles, Client), "Audit"));
            // serverInfo is emptied so the single row inserted next is the only one; the 'offsite'
            // groupIdMap row is removed in case the scope test left it behind.
            Db.Execute("DELETE FROM serverInfo; DELETE FROM groupIdMap WHERE groupId = 'offsite'");
            Db.Execute("INSERT INTO serverInfo (serverName, userProfiles) VALUES ('SITE', @p)", "p", m_profiles);
            // These offsite tables are cleared completely, not per agent, because their rows are
            // keyed by server and client pairs.
            foreach (string table in new[] { "offsiteContents", "invalidatedOffsiteContents", "offsiteSyntheticFullQueue", "offsiteClient", "offsiteSrvr" })
            {
                Db.Execute("DELETE FROM " + table);
            }
            foreach (string table in new[] { "users", "machNameTab", "userIpInfo", "agentState", "scriptAssignment", "scriptStatus", "backupLog", "backupVol", "backupParams" })
            {
                // The range 710000000 to 710000009 covers every guid these tests use (…001 to …005
                // and …009), so rows of other agents are left alone.
                Db.Execute("DELETE FROM " + table + " WHERE agentGuid >= 710000000 AND agentGuid < 710000010");
            }
            // Each pair is a guid and a display name; the names surface in assertions such as
            // "Backups for desk" and "Contents from Local Server localsrv".
            foreach (string[] agent in new[] { new[] { Client, "localsrv" }, new[] { Server, "offsite" }, new[] { Desk, "desk" } })
            {
                Db.Execute("INSERT INTO users (agentGuid) VALUES (@a)", "a", agent[0]);
                Db.Execute("INSERT INTO machNameTab (agentGuid, agentGuidStr, displayName, groupName) VALUES (@a, @a, @n, 'offsite')", "a", agent[0], "n", agent[1]);
            }
            // This address equals Upload's default remoteAddress, so uploads are accepted unless a
            // test passes another address such as 127.0.0.9.
            Db.Execute("INSERT INTO userIpInfo (agentGuid, ipAddress) VALUES (@a, '127.0.0.2')", "a", Client);
            Db.Execute("INSERT INTO offsiteSrvr (agentGuid, dirPath) VALUES (@a, 'E:\\Offsite')", "a", Server);
            // Seeds bytesRemaining with -999, a value no test upload produces, so the later checks
            // for 1048576 and -104 show that the upload itself wrote the column.
            LocalServer(Client, 0, -999);
        }

        /// <summary>
        /// Adds an offsiteClient row that points the agent at Server with directory D:\LS, the
        /// prefix used in the ignore-list test. startMin fills all seven day start columns and
        /// every end minute is 0; the scope test passes -1 for the branch server, which it expects
        /// to see reported as Suspended.
        /// </summary>
        private static void LocalServer(string agentGuid, int startMin, long bytesRemaining)
        {
            Db.Execute(@"INSERT INTO offsiteClient (agentGuid, offsiteMachGuid, dirPath, bytesRemaining, sunStartMin, monStartMin, tueStartMin, wedStartMin, thuStartMin, friStartMin, satStartMin,
                sunEndMin, monEndMin, tueEndMin, wedEndMin, thuEndMin, friEndMin, satEndMin) VALUES (@a, @s, 'D:\LS', @b, @m, @m, @m, @m, @m, @m, @m, 0, 0, 0, 0, 0, 0, 0)",
                "a", agentGuid, "s", Server, "b", bytesRemaining, "m", startMin);
        }

        /// <summary>
        /// Builds a desk tib path, for example Tib("S1", "volBackup.tib") gives
        /// 710000002\VolBackup\S1\volBackup.tib.
        /// </summary>
        private static string Tib(string set, string name)
        {
            return Path.Combine(Path.Combine(Rel, set), name);
        }

        /// <summary>
        /// fileType is the extension without its dot, giving "tib", "doc" or "txt"; a null
        /// bytesRemaining is stored as NULL, which Column renders as an empty value, hence the
        /// "name=" entries in expectations.
        /// </summary>
        private static void Content(string fileName, long? bytesRemaining)
        {
            Db.Execute(@"INSERT INTO offsiteContents (serverAgentGuid, clientAgentGuid, backupClientAgentGuid, fileName, bytesRemainingToUpload, fileType)
                VALUES (@s, @c, @d, @f, @b, @t)", "s", Server, "c", Client, "d", Desk, "f", fileName, "b", bytesRemaining, "t", Path.GetExtension(fileName).TrimStart('.'));
        }

        /// <summary>
        /// Queues a synthetic full that turns oldSet, ending in oldTib, into newSet. tibIdPath is
        /// "tibId-" plus oldSet plus ".bin", which for S1 matches the file FinishedRun creates. day
        /// only picks the day of the month at 02:00, so an item queued with 8 sorts before one
        /// queued with 9 or 15.
        /// </summary>
        private static void Queue(string oldSet, string oldTib, string newSet, bool inProcess, bool readyToGo, int day)
        {
            Db.Execute(@"INSERT INTO offsiteSyntheticFullQueue (serverAgentGuid, clientAgentGuid, backupClientAgentGuid, relativePathToBackups, oldSetName, oldBackupTibName,
                newSetName, newBackupTibBaseName, tibIdPath, inProcess, readyToGo, dateQueuedUp) VALUES (@s, @c, @d, @rel, @old, @oldTib, @new, 'volBackup.tib', @tibId, @p, @r, @at)",
                "s", Server, "c", Client, "d", Desk, "rel", Rel, "old", oldSet, "oldTib", oldTib, "new", newSet, "tibId", "tibId-" + oldSet + ".bin",
                "p", inProcess, "r", readyToGo, "at", new DateTime(2024, 1, day, 2, 0, 0));
        }

        /// <summary>
        /// Converts the first value of the result, so the query must yield one value convertible to
        /// int, whether it is a COUNT(*) or a single bytesRemaining or readyToGo.
        /// </summary>
        private static int Count(string sql, params object[] nameValues)
        {
            return Convert.ToInt32(Db.Scalar(sql, nameValues));
        }

        /// <summary>
        /// Flattens a result into text: the values of a row are joined by "=", rows by "; ".
        /// Convert.ToString turns DBNull into "" and booleans into "True" or "False"; for example a
        /// queue row gives "S2=False=True".
        /// </summary>
        private static string Column(string sql, params object[] nameValues)
        {
            List<string> values = new List<string>();
            foreach (DataRow row in Db.Table(sql, nameValues).Rows)
            {
                values.Add(String.Join("=", Array.ConvertAll(row.ItemArray, v => Convert.ToString(v))));
            }
            return String.Join("; ", values.ToArray());
        }

        /// <summary>
        /// A status upload as the offsite client's curl posts it: a multipart file (none when xml is null)
        /// with ?AgentGuid=, the given user agent and remote address.
        /// </summary>
        private class UploadRequest : SimpleWorkerRequest
        {
            /// <summary>
            /// The whole multipart body is kept as bytes and handed over as the preloaded entity
            /// body, so HttpRequest parses the form from it.
            /// </summary>
            private readonly byte[] m_body;
            private readonly string m_userAgent;
            private readonly string m_remoteAddress;

            /// <summary>
            /// The base request targets OffsiteStatus.ashx with the query AgentGuid=710000001 and
            /// writes any response into a StringWriter that is never read.
            /// </summary>
            public UploadRequest(string xml, string userAgent, string remoteAddress)
                : base("/", Path.GetTempPath(), "OffsiteStatus.ashx", "AgentGuid=" + Client, new StringWriter())
            {
                m_body = Encoding.UTF8.GetBytes(xml == null ? "--b\r\nContent-Disposition: form-data; name=\"x\"\r\n\r\n1\r\n--b--\r\n"
                    : "--b\r\nContent-Disposition: form-data; name=\"status\"; filename=\"status.xml\"\r\nContent-Type: text/xml\r\n\r\n" + xml + "\r\n--b--\r\n");
                m_userAgent = userAgent;
                m_remoteAddress = remoteAddress;
            }

            public override string GetHttpVerbName() { return "POST"; }
            public override string GetRemoteAddress() { return m_remoteAddress; }
            public override byte[] GetPreloadedEntityBody() { return m_body; }
            /// <summary>
            /// Reporting the body as entirely preloaded stops the runtime from reading more bytes
            /// than m_body holds.
            /// </summary>
            public override bool IsEntireEntityBodyIsPreloaded() { return true; }

            /// <summary>
            /// Only content type, content length and user agent are answered; every other known
            /// header is absent. A null m_userAgent therefore sends no user agent at all.
            /// </summary>
            public override string GetKnownRequestHeader(int index)
            {
                switch (index)
                {
                    case HeaderContentType: return "multipart/form-data; boundary=b";
                    // The length is the UTF-8 byte count of the body, not the character count of
                    // the xml.
                    case HeaderContentLength: return m_body.Length.ToString();
                    case HeaderUserAgent: return m_userAgent;
                    default: return null;
                }
            }
        }

        /// <summary>
        /// The defaults model the accepted case: a curl user agent and the address recorded for
        /// Client in userIpInfo.
        /// </summary>
        private static string Upload(string xml, string userAgent = "curl/7.15.0", string remoteAddress = "127.0.0.2")
        {
            return OffsiteStatus.UpdateStatus(new HttpContext(new UploadRequest(xml, userAgent, remoteAddress)).Request);
        }

        [Fact]
        public void UploadFromTheAgentsAddressReplacesItsContentsAndBytesRemaining()
        {
            // Seeds two earlier Desk rows and a stale.txt row. After the upload, stale.txt is gone
            // while the S0 rows stay with NULL remaining, as the expected listing shows.
            Content(Tib("S0", "volBackup.tib"), null);
            Content(Path.Combine(Path.Combine(Path.Combine(Desk, "FldrBackup"), "S0"), "folderBackup.tib"), null);
            Content("stale.txt", 5);

            // Names carry the uploading client's guid as a prefix. The 710000001 prefix is
            // stripped from each stored name, and the 710000003 entry does not appear in the
            // result. Completed files are stored with 0 bytes and remaining files with their size.
            string result = Upload(@"<files><completed><file name=""710000001\710000002\VolBackup\S1\volBackup.tib""/><file name=""710000001\notes.doc""/>
                <file name=""710000003\other.doc""/></completed><remaining><file name=""710000001\710000002\VolBackup\S1\volBackup2.tib"" size=""1048576""/></remaining></files>");

            Assert.Equal("Status has been updated", result);
            Assert.Equal(String.Join("; ", new[] { Path.Combine(Path.Combine(Path.Combine(Desk, "FldrBackup"), "S0"), "folderBackup.tib") + "=", Tib("S0", "volBackup.tib") + "=",
                @"710000002\VolBackup\S1\volBackup.tib=0", @"710000002\VolBackup\S1\volBackup2.tib=1048576", "notes.doc=0" }),
                Column("SELECT fileName, bytesRemainingToUpload FROM offsiteContents ORDER BY fileName"));
            // The client's bytesRemaining becomes the one remaining size, 1048576, replacing the
            // -999 seeded by the constructor.
            Assert.Equal(1048576, Count("SELECT bytesRemaining FROM offsiteClient WHERE agentGuid = @a", "a", Client));
        }

        [Fact]
        public void UploadWithoutAFileOrFromAnotherAddressIsRefusedAndAnErrorReportIsRecorded()
        {
            string xml = @"<files><completed><file name=""710000001\notes.doc""/></completed></files>";

            // Each refused upload returns its reason and writes nothing; in turn these are a
            // missing file part, a browser user agent, and an address other than the recorded
            // 127.0.0.2.
            Assert.Equal("No status was uploaded", Upload(null));
            Assert.Equal("Status not updated due to invalid access", Upload(xml, "Mozilla/5.0"));
            Assert.StartsWith("Status not updated due to invalid sources - For agent 710000001 expected 127.0.0.2", Upload(xml, "curl/7.15.0", "127.0.0.9"));
            Assert.Equal(0, Count("SELECT COUNT(*) FROM offsiteContents"));

            // An error element is accepted as a status, and its code is stored in the client's
            // bytesRemaining in place of a byte count.
            Assert.Equal("Status has been updated", Upload("<error code=\"-104\"/>"));
            Assert.Equal(-104, Count("SELECT bytesRemaining FROM offsiteClient WHERE agentGuid = @a", "a", Client));
        }

        [Fact]
        public void UploadFromAClientWithoutAnOffsiteServerIsRefused()
        {
            // Without an offsiteClient row the client has no server, so the upload is refused
            // before any content is stored.
            Db.Execute("DELETE FROM offsiteClient");

            Assert.Equal("Status not updated since client has no associated server", Upload(@"<files><completed><file name=""710000001\notes.doc""/></completed></files>"));
            Assert.Equal(0, Count("SELECT COUNT(*) FROM offsiteContents"));
        }

        [Fact]
        public void UploadWithoutAUserAgentIsRefused()
        {
            Assert.Equal("Status not updated due to invalid access", Upload(@"<files/>", null));
        }

        [Fact]
        public void UploadDropsOnlyItsOwnInvalidatedNamesThatItNoLongerReports()
        {
            // Two invalidated names belong to Client and one to another client, 710000003.
            foreach (string[] row in new[] { new[] { Client, "notes.doc" }, new[] { Client, "gone.doc" }, new[] { "710000003", "other.doc" } })
            {
                Db.Execute("INSERT INTO invalidatedOffsiteContents (serverAgentGuid, clientAgentGuid, fileName) VALUES (@s, @c, @f)", "s", Server, "c", row[0], "f", row[1]);
            }

            Upload(@"<files><completed><file name=""710000001\notes.doc""/></completed></files>");

            // notes.doc is reported again and stays; gone.doc is dropped; the other client's row
            // is untouched even though that client did not upload.
            Assert.Equal(Client + "=notes.doc; 710000003=other.doc", Column("SELECT clientAgentGuid, fileName FROM invalidatedOffsiteContents ORDER BY clientAgentGuid"));
        }

        [Fact]
        public void ReadinessMarksAnItemWhoseLastTibIsUploadedAndSchedulesTheOffsiteSyntheticFull()
        {
            // The item for set S1 names volBackup2.tib as its last tib. Its row has NULL remaining
            // and volBackup.tib has 0, and the check returns an empty reason string. It then marks
            // the item readyToGo and assigns script 283 to Server.
            Queue("S1", "volBackup2.tib", "S2", false, false, 8);
            Content(Tib("S1", "volBackup.tib"), 0);
            Content(Tib("S1", "volBackup2.tib"), null);

            Assert.Equal("", OffsiteStatus.CheckIfOffsiteSyntheticFullIsReady(Server, Client));
            Assert.Equal(1, Count("SELECT readyToGo FROM offsiteSyntheticFullQueue"));
            Assert.Equal(1, Count("SELECT COUNT(*) FROM scriptAssignment WHERE agentGuid = @s AND scriptId = 283", "s", Server));
        }

        [Fact]
        public void ReadinessReasonsNameTheIncompleteFileOrTheMissingLastTib()
        {
            // Two failing items, reported in queue order and joined by "\n". S1's last tib still
            // has 100 bytes to upload, and S3's last tib volBackup3.tib exists only under S5, not
            // S3.
            Queue("S1", "volBackup2.tib", "S2", false, false, 8);
            Queue("S3", "volBackup3.tib", "S4", false, false, 9);
            Content(Tib("S1", "volBackup2.tib"), 100);
            Content(Tib("S3", "volBackup2.tib"), 0);
            Content(Tib("S5", "volBackup3.tib"), 0);

            Assert.Equal(Path.Combine(Rel, "S1") + " not running since " + Tib("S1", "volBackup2.tib") + " is incomplete\n"
                + Path.Combine(Rel, "S3") + " not running since we cannot find the last tib file (volBackup3.tib)",
                OffsiteStatus.CheckIfOffsiteSyntheticFullIsReady(Server, Client));
            // Neither item is marked ready, and no script at all is assigned to Server.
            Assert.Equal(0, Count("SELECT COUNT(*) FROM offsiteSyntheticFullQueue WHERE readyToGo = 1"));
            Assert.Equal(0, Count("SELECT COUNT(*) FROM scriptAssignment WHERE agentGuid = @s", "s", Server));
        }

        [Fact]
        public void DispatchAbortsAFailedRunClearsItsRowAndSendsTheIgnoreLists()
        {
            // The item is in process and the last run of script 283 on Server reports a failure.
            Queue("S1", "volBackup2.tib", "S2", true, true, 8);
            Db.Execute("INSERT INTO scriptStatus (agentGuid, scriptId, lastExecTime, lastExecStatus) VALUES (@s, 283, @t, 'Failed THEN in step 2')", "s", Server, "t", DateTime.Now);

            BackupUtilities.ScheduleOffsiteSyntheticFullIfNecessary(Server);

            // Dispatch removes the failed item and writes backupLog rows for both Desk and Server
            // with status type 14 and result 0. It assigns other scripts to Client and Server and
            // writes Server's ignore list file into its Audit folder.
            Assert.Equal(0, Count("SELECT COUNT(*) FROM offsiteSyntheticFullQueue"));
            Assert.Equal(Desk + "=14=0; " + Server + "=14=0", Column("SELECT agentGuid, statusType, result FROM backupLog WHERE agentGuid IN (@d, @s) ORDER BY agentGuid", "d", Desk, "s", Server));
            Assert.Equal(Client + "; " + Server, Column("SELECT agentGuid FROM scriptAssignment WHERE scriptId <> 283 AND agentGuid IN (@c, @s) ORDER BY agentGuid", "c", Client, "s", Server));
            Assert.True(File.Exists(Path.Combine(Path.Combine(Path.Combine(m_profiles, Server), "Audit"), "OffsiteServerIgnoreList.txt")));
        }

        [Fact]
        public void DispatchReleasesAStalledRunAndSchedulesTheReadyItemOnce()
        {
            // The item is still marked in process although the last run of script 283 succeeded.
            Queue("S1", "volBackup2.tib", "S2", true, true, 8);
            Db.Execute("INSERT INTO scriptStatus (agentGuid, scriptId, lastExecTime, lastExecStatus) VALUES (@s, 283, @t, 'Success THEN')", "s", Server, "t", DateTime.Now);

            // Dispatch is called twice on purpose; afterwards the item is no longer in process but
            // still ready, and Server holds exactly one assignment of script 283, so the second
            // call adds no duplicate.
            BackupUtilities.ScheduleOffsiteSyntheticFullIfNecessary(Server);
            BackupUtilities.ScheduleOffsiteSyntheticFullIfNecessary(Server);

            Assert.Equal("False=True", Column("SELECT inProcess, readyToGo FROM offsiteSyntheticFullQueue"));
            Assert.Equal(1, Count("SELECT COUNT(*) FROM scriptAssignment WHERE agentGuid = @s AND scriptId = 283", "s", Server));
        }

        /// <summary>
        /// Writes the files a finished run leaves behind: a log whose event reports success, and a
        /// directory listing with volBackup.tib at listedSize. It also writes tibId-S1.bin, the
        /// file named by Queue's tibIdPath for S1. It returns the managed directory that Finish
        /// receives.
        /// </summary>
        private string FinishedRun(long listedSize)
        {
            string audit = Path.Combine(Path.Combine(m_profiles, Server), "Audit");
            File.WriteAllText(Path.Combine(audit, "syntheticFullLog.xml"), "<log><event message=\"03:00 === Backup operation succeeded\"/></log>");
            File.WriteAllText(Path.Combine(audit, "backupDataDir.xml"), "<directory name=\"x\"><file name=\"volBackup.tib\" fileSize=\"" + listedSize + "\"/></directory>");
            string managed = Path.Combine(m_profiles, "managed");
            Directory.CreateDirectory(managed);
            File.WriteAllText(Path.Combine(managed, "tibId-S1.bin"), "id");
            return managed;
        }

        [Fact]
        public void FinishRecordsTheSynthesizedFullAndRemovesItsQueueRowAndTibId()
        {
            // A successful finish writes backupLog rows of status type 20 with result 1 for both
            // Desk and Server. It adds S2\volBackup.tib to offsiteContents with NULL remaining,
            // and removes both the queue row and the tib id file.
            Queue("S1", "volBackup2.tib", "S2", true, true, 8);
            string managed = FinishedRun(123);

            Assert.Equal("Offsite Synthetic Full Succeeded", OffsiteSyntheticFullDone.Finish(Server, managed, true));

            Assert.Equal(Desk + "=20=1; " + Server + "=20=1", Column("SELECT agentGuid, statusType, result FROM backupLog WHERE agentGuid IN (@d, @s) ORDER BY agentGuid", "d", Desk, "s", Server));
            Assert.Equal(Path.Combine(Rel, Path.Combine("S2", "volBackup.tib")) + "=", Column("SELECT fileName, bytesRemainingToUpload FROM offsiteContents"));
            Assert.Equal(0, Count("SELECT COUNT(*) FROM offsiteSyntheticFullQueue"));
            Assert.False(File.Exists(Path.Combine(managed, "tibId-S1.bin")));
        }

        [Fact]
        public void FinishWithAPrepLogCutShortFailsAsInterrupted()
        {
            Queue("S1", "volBackup2.tib", "S2", true, true, 8);
            string managed = FinishedRun(123);
            // The prep log is cut off mid-value, so Finish reports the run as interrupted instead
            // of checking sizes.
            File.WriteAllText(Path.Combine(Path.Combine(Path.Combine(m_profiles, Server), "Audit"), "SyntheticPrepLog.js"), "{\"LocalCopyFailed\": tr");

            Assert.Equal("The synthetic full process was interrupted on the offsite server (perhaps the machine was rebooted).", OffsiteSyntheticFullDone.Finish(Server, managed, true));
        }

        [Fact]
        public void FinishOfAFullOfTheWrongSizeFailsAndTheNextItemNeedsAFull()
        {
            // A second item for set S2 waits behind the running one. backupStatus records an image
            // size of 999 for full index 3 of set S2, while the listing from FinishedRun says 123.
            Queue("S1", "volBackup2.tib", "S2", true, true, 8);
            Queue("S2", "volBackup.tib", "S3", false, true, 15);
            Db.Execute("INSERT INTO backupParams (agentGuid, backupParamsId, postCondition) VALUES (@d, 702, 1)", "d", Desk);
            Db.Execute("INSERT INTO backupVol (agentGuid, bakType, fullBakIndex, volFldrName) VALUES (@d, 0, 3, 'S2')", "d", Desk);
            Db.Execute("DELETE FROM backupStatus WHERE backupParamsId = 702");
            Db.Execute("INSERT INTO backupStatus (backupParamsId, statusType, backupType, fullBakIndex, imageSize) VALUES (702, 0, 'syn', 3, 999)");
            string managed = FinishedRun(123);

            // The size mismatch makes Finish return the corrupted-file message. The waiting S2
            // item then becomes not ready and needs a full, and both machines get status type 14
            // log rows.
            Assert.Equal(OffsiteSyntheticFullDone.c_offsiteSyntheticFullFileCorrupted, OffsiteSyntheticFullDone.Finish(Server, managed, true));

            Assert.Equal("S2=False=True", Column("SELECT oldSetName, readyToGo, needsFull FROM offsiteSyntheticFullQueue"));
            Assert.Equal(Desk + "=14; " + Server + "=14", Column("SELECT agentGuid, statusType FROM backupLog WHERE agentGuid IN (@d, @s) ORDER BY agentGuid", "d", Desk, "s", Server));
            // With no item in process a further Finish does nothing and says so.
            Assert.Equal("Nothing in process", OffsiteSyntheticFullDone.Finish(Server, managed, true));
        }

        [Fact]
        public void StatusTreesGroupTibsByMachineTypeAndSetWithTheQueuedFull()
        {
            // Two S1 tibs, one plain file and a queued full of S1 into S2 feed both status trees.
            Content(Tib("S1", "volBackup.tib"), 0);
            Content(Tib("S1", "volBackup2.tib"), 1048576);
            Content("notes.doc", 0);
            Queue("S1", "volBackup2.tib", "S2", false, false, 8);

            List<OffsiteStatus.StatusListing> local = OffsiteStatus.RetreiveLocalServerStatus(Client);
            List<OffsiteStatus.StatusListing> offsite = OffsiteStatus.RetreiveOffsiteServerStatus(Server);

            Assert.Equal(new[] { "Backups for desk", "Other Replicated Files" }, local.ConvertAll(l => l.file).ToArray());
            OffsiteStatus.StatusListing volumes = local[0].children[0];
            Assert.Equal("Volume Backups", volumes.file);
            // 1048576 bytes shows as "1.05 MB", that is 1048576 / 1000000 = 1.048576 rounded to
            // two places. The queued item adds a set S2 whose volBackup.tib is shown as queued.
            Assert.Equal(new[] { "S1: volBackup.tib complete, volBackup2.tib 1.05 MB remaining", "S2: volBackup.tib Synthetic Full queued" },
                volumes.children.ConvertAll(set => set.file + ": " + String.Join(", ", set.children.ConvertAll(t => t.file + " " + t.status).ToArray())).ToArray());
            Assert.Equal("notes.doc", local[1].children[0].file);
            // The offsite server's tree wraps the local server's listing under the local server's
            // display name.
            Assert.Equal("Contents from Local Server localsrv", offsite[0].file);
            Assert.Equal("Backups for desk", offsite[0].children[0].file);
        }

        [Fact]
        public void LocalServersOfAnOffsiteServerInTheAdministratorsScopeShowTheirState()
        {
            // Mapping group 'offsite' to admin 'master' brings localsrv and branch into scope; the
            // 'elsewhere' server is left out of the result.
            Db.Execute("INSERT INTO groupIdMap (groupId, adminName) VALUES ('offsite', 'master')");
            Db.Execute("UPDATE offsiteClient SET bytesRemaining = 1048576");
            Db.Execute("INSERT INTO agentState (agentGuid, online) VALUES (@a, 1)", "a", Client);
            foreach (string[] agent in new[] { new[] { "710000004", "branch", "offsite" }, new[] { "710000005", "hidden", "elsewhere" } })
            {
                Db.Execute("INSERT INTO machNameTab (agentGuid, agentGuidStr, displayName, groupName) VALUES (@a, @a, @n, @g)", "a", agent[0], "n", agent[1], "g", agent[2]);
                Db.Execute("INSERT INTO agentState (agentGuid, online) VALUES (@a, 1)", "a", agent[0]);
                LocalServer(agent[0], -1, 0);
            }
            // The request runs under the master session, so the scope lookup sees admin 'master'.
            Site.Request("sessionId=" + Site.MasterSession);

            List<OffsiteStatus.LocalServer> servers = OffsiteStatus.getAssociatedLocalservers(Server, null);
            // The mapping is removed before the assertions, so a failing assertion does not leave
            // it for other tests; the constructor clears it as well.
            Db.Execute("DELETE FROM groupIdMap WHERE groupId = 'offsite'");

            // branch, with start minute -1 and nothing left, shows yellow Suspended and complete.
            // localsrv is online with 1048576 bytes left and shows green Active with 1.05 MB left.
            Assert.Equal(new[] { "branch yellow Suspended<br /><img src='/images/checkMark.gif' width='12' height='12'>complete",
                "localsrv green Active<br />Data left on the local server still needs to be pushed to the offsite server<br />1.05 MB&nbsp;left" },
                servers.ConvertAll(s => s.displayName + " " + s.statusColor + " " + s.HTMLMessage).ToArray());
        }

        [Fact]
        public void DistributeIgnoreListSendsEachOffsiteMachineItsList()
        {
            // Each offsite machine gets a script step with teFunc 5 whose first parameter is the
            // relative path of its own list: the client list for Client and the server list for
            // Server.
            BackupUtilities.DistributeIgnoreList("AllPossible");

            Assert.Equal(Client + @"=..\..\UserProfiles\" + Client + @"\Audit\OffsiteClientIgnoreList.txt; " + Server + @"=..\..\UserProfiles\" + Server + @"\Audit\OffsiteServerIgnoreList.txt",
                Column(@"SELECT a.agentGuid, t.teFuncParam1 FROM scriptAssignment a INNER JOIN scriptThenElse t ON t.scriptId = a.scriptId
                    WHERE a.agentGuid IN (@c, @s) AND t.teFunc = 5 ORDER BY a.agentGuid", "c", Client, "s", Server));
        }

        [Fact]
        public void AddToIgnoreListKeepsOtherMachinesAndTheValidSetsOfTheBackedUpOne()
        {
            string list = Path.Combine(Path.Combine(Path.Combine(m_profiles, Client), "Audit"), "OffsiteClientIgnoreList.txt");
            // The list holds a set of another machine (710000003) and two of Desk's sets, S0 and
            // S1.
            File.WriteAllLines(list, new[] { @"D:\LS\710000003\VolBackup\A\", @"D:\LS\710000002\VolBackup\S0\", @"D:\LS\710000002\VolBackup\S1\" });

            // Adding S2 for Desk with S1 as the only valid set keeps the other machine's line and
            // drops S0. It keeps S1 and appends S2 with a trailing backslash.
            new AddToIgnoreListScript(Client, false, @"D:\LS\710000002\VolBackup\S2", null, Desk, new List<string> { "S1" }, "");

            Assert.Equal(new[] { @"D:\LS\710000003\VolBackup\A\", @"D:\LS\710000002\VolBackup\S1\", @"D:\LS\710000002\VolBackup\S2\" }, File.ReadAllLines(list));
        }

        [Fact]
        public void NextBackupAsFullForcesAFullJustBeforeTheNextIncremental()
        {
            // Script 177 runs in one day and script 193 in two hours; the forced full must land
            // just before the incremental.
            DateTime incremental = DateTime.Now.AddDays(1);
            Db.Execute("INSERT INTO backupParams (agentGuid, backupParamsId, postCondition, shouldStitchVolume, shouldStitchFolder) VALUES (@d, 702, 1, 1, 1)", "d", Desk);
            Db.Execute("INSERT INTO scriptAssignment (scriptId, agentGuid, execScriptTime, execPeriod) VALUES (177, @d, @t, 86400)", "d", Desk, "t", incremental);
            Db.Execute("INSERT INTO scriptAssignment (scriptId, agentGuid, execScriptTime, execPeriod) VALUES (193, @d, @t, 604800)", "d", Desk, "t", DateTime.Now.AddHours(2));

            BackupUtilities.ScheduleNextAgentBackupAsFull(Desk, BackupType.Volume);
            BackupUtilities.ScheduleNextAgentBackupAsFull(Desk, BackupType.Folder);

            DataTable forced = Db.Table("SELECT scriptId, execScriptTime FROM scriptAssignment WHERE agentGuid = @d AND scriptId IN (275, 276)", "d", Desk);
            // Exactly one forced full exists afterwards: script 275, one second before the
            // incremental, compared within 5 ms. Both stitch flags end at 3.
            Assert.Equal(1, forced.Rows.Count);
            Assert.Equal(275, Convert.ToInt32(forced.Rows[0][0]));
            Assert.Equal(incremental.AddSeconds(-1), Convert.ToDateTime(forced.Rows[0][1]), TimeSpan.FromMilliseconds(5));
            Assert.Equal("3=3", Column("SELECT shouldStitchVolume, shouldStitchFolder FROM backupParams WHERE agentGuid = @d", "d", Desk));
        }

        [Fact]
        public void OnlyAnEnabledSyntheticFullBecomesACompleteOne()
        {
            Db.Execute("INSERT INTO backupParams (agentGuid, backupParamsId, postCondition) VALUES (@d, 702, 1)", "d", Desk);

            // Volume is enabled and Folder disabled before both are asked to make their next full
            // a complete one.
            BackupUtilities.SetSyntheticFullOption(Desk, BackupType.Volume, SyntheticFullOption.Enabled);
            BackupUtilities.SetSyntheticFullOption(Desk, BackupType.Folder, SyntheticFullOption.Disabled);
            BackupUtilities.MakeNextFullBeACompleteFull(Desk, BackupType.Volume);
            BackupUtilities.MakeNextFullBeACompleteFull(Desk, BackupType.Folder);

            // Only the enabled Volume option becomes 3; the disabled Folder option stays 0.
            Assert.Equal("3=0", Column("SELECT shouldStitchVolume, shouldStitchFolder FROM backupParams WHERE agentGuid = @d", "d", Desk));
        }
    }
}
