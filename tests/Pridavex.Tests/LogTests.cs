/*
 * Each log writer is called with a fixed time or the current time. The test then reads back
 * exactly one matching row. The script log resolves the script ID and the admin ID to names
 * through scriptIdTab and adminIdTab before it writes. An unknown admin ID makes it throw before
 * any row is stored. Every test first deletes the rows it will look for, so it passes again on a
 * rerun.
 */
using System;
using System.Data;
using Pridavex.SB.ServerInclude;
using Pridavex.SB.VSAInterop.Log;
using Xunit;

namespace Pridavex.Tests
{
    public class LogTests
    {
        /// <summary>
        /// A fixed time of whole seconds lets the readback be compared exactly.
        /// </summary>
        private static readonly DateTime s_eventTime = new DateTime(2011, 3, 4, 5, 6, 7);

        /// <summary>
        /// The single-row check means a duplicate write also fails the test.
        /// </summary>
        private static DataRow OnlyRow(string sql, params object[] nameValues)
        {
            DataTable rows = Db.Table(sql, nameValues);
            Assert.Equal(1, rows.Rows.Count);
            return rows.Rows[0];
        }

        [Fact]
        public void AdminLogWritesItsRow()
        {
            // Both admin names are cleared because two tests write to adminLog.
            Db.Execute("DELETE FROM adminLog WHERE adminName IN ('logAdmin', 'activityAdmin')");
            AdminLog.AddEntry("logAdmin", "Deleted column (object-id=7)", s_eventTime);

            DataRow row = OnlyRow("SELECT eventTime FROM adminLog WHERE adminName = 'logAdmin' AND description = 'Deleted column (object-id=7)'");
            Assert.Equal(s_eventTime, Convert.ToDateTime(row["eventTime"]));
        }

        [Fact]
        public void ConfigLogWritesItsRow()
        {
            Db.Execute("DELETE FROM configLog WHERE agentGuid = '71000000000000000000000001'");
            ConfigLog.AddEntry("71000000000000000000000001", "Backup folder set", s_eventTime);

            DataRow row = OnlyRow("SELECT eventTime FROM configLog WHERE agentGuid = '71000000000000000000000001' AND description = 'Backup folder set'");
            Assert.Equal(s_eventTime, Convert.ToDateTime(row["eventTime"]));
        }

        [Fact]
        public void AgentLogWritesItsRow()
        {
            Db.Execute("DELETE FROM errorLog WHERE agentGuid = '71000000000000000000000002'");
            // The agent log writes to the errorLog table.
            new AgentLog().AddEntry("71000000000000000000000002", "Verify failed", s_eventTime);

            DataRow row = OnlyRow("SELECT eventTime FROM errorLog WHERE agentGuid = '71000000000000000000000002' AND description = 'Verify failed'");
            Assert.Equal(s_eventTime, Convert.ToDateTime(row["eventTime"]));
        }

        [Fact]
        public void LogAdminActivityWritesTheAdminsNameAndTheTimeOfNow()
        {
            Db.Execute("DELETE FROM adminLog WHERE adminName IN ('logAdmin', 'activityAdmin')");
            DatabaseUtilities.LogAdminActivity("Changed schedule", new AdminInfo(3, "activityAdmin", false));

            DataRow row = OnlyRow("SELECT eventTime FROM adminLog WHERE adminName = 'activityAdmin' AND description = 'Changed schedule'");
            // LogAdminActivity takes the time itself, so the check only allows five minutes either
            // side of now.
            Assert.True(Math.Abs((Convert.ToDateTime(row["eventTime"]) - DateTime.Now).TotalMinutes) < 5);
        }

        [Fact]
        public void ScriptLogLooksUpTheScriptAndAdminNames()
        {
            Db.Execute("DELETE FROM scriptlog WHERE agentGuid IN ('71000000000000000000000003', '71000000000000000000000004')");
            Db.Execute("DELETE FROM scriptIdTab WHERE scriptId = 7101");
            Db.Execute("DELETE FROM administrators WHERE adminName = 'scriptLogAdmin'");
            Db.Execute("DELETE FROM adminIdTab WHERE adminName = 'scriptLogAdmin'");
            Db.Execute("INSERT INTO scriptIdTab (scriptId, scriptName) VALUES (7101, 'Backup Cleanup')");
            Db.Execute("INSERT INTO administrators (adminName, adminType) VALUES ('scriptLogAdmin', 2)");
            Db.Execute("INSERT INTO adminIdTab (adminId, adminName) VALUES (7102, 'scriptLogAdmin')");

            // Script ID 7101 resolves to "Backup Cleanup" through scriptIdTab, and admin ID 7102
            // resolves to "scriptLogAdmin" through adminIdTab.
            new ScriptLog().AddEntry("71000000000000000000000003", 7101L, 7102, "Procedure ran", s_eventTime);

            DataRow row = OnlyRow("SELECT * FROM scriptlog WHERE agentGuid = '71000000000000000000000003'");
            Assert.Equal("Backup Cleanup", row["scriptName"]);
            Assert.Equal("scriptLogAdmin", row["actionAdmin"]);
            Assert.Equal("Procedure ran", row["description"]);
            Assert.Equal(7101L, Convert.ToInt64(row["scriptId"]));
            Assert.Equal(s_eventTime, Convert.ToDateTime(row["eventTime"]));
        }

        [Fact]
        public void ScriptLogForAnUnknownAdminThrowsBeforeWriting()
        {
            Db.Execute("DELETE FROM scriptlog WHERE agentGuid = '71000000000000000000000004'");
            // Admin ID 7104 has no adminIdTab row, so the lookup fails with a
            // NullReferenceException.
            Assert.Throws<NullReferenceException>(() =>
                new ScriptLog().AddEntry("71000000000000000000000004", 7103L, 7104, "Procedure ran", s_eventTime));

            // The failed call left no row, so the lookups run before the insert.
            Assert.Equal(0, Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM scriptlog WHERE agentGuid = '71000000000000000000000004'")));
        }
    }
}
