/*
 * Tests the lookup of signed-in administrators, sessions, capability checks and object sharing
 * against the test database, reading results back with Db. Site.Reset rebuilds the site row and
 * two administrators, one with a live session and one with an expired session, and clears
 * VSAVersion's cached version so the new one is read. Site.Request puts a request with the given
 * query into HttpContext.Current, which is where the session lookups find the session id. xUnit
 * builds an AdminTests instance per test: the constructor resets and seeds display defaults, and
 * Dispose resets again, so a test that changes the version or deletes rows leaves a known state.
 * Both the VSAInterop.Admin AdminInfo and the ServerInclude AdminInfo behind DatabaseUtilities are
 * covered.
 */
using System;
using System.IO;
using System.Reflection;
using System.Web;
using Pridavex.SB.ServerInclude;
using Pridavex.SB.VSAInterop;
using Pridavex.SB.VSAInterop.KServer;
using Xunit;
using AdminInfo = Pridavex.SB.VSAInterop.Admin.AdminInfo;

namespace Pridavex.Tests
{
    /// <summary>
    /// The site row, the two administrators and their sessions that the admin and settings tests use.
    /// </summary>
    internal static class Site
    {
        /// <summary>
        /// Session ids kept apart from other fixtures' ids so the deletes in Reset touch only these
        /// rows.
        /// </summary>
        public const int MasterSession = 70001;
        public const int OperatorSession = 70002;

        /// <summary>
        /// Leaves exactly one siteParams row, so any code reading the site settings sees this
        /// version and a 1200-second session period.
        /// </summary>
        public static void Reset(int vsaVersion)
        {
            Db.Execute("DELETE FROM siteParams");
            Db.Execute("INSERT INTO siteParams (serverName, VSAVersion, sessionPeriod, webServerAddr) VALUES ('SITE', @version, 1200, 'vsa.example.org')", "version", vsaVersion);
            // VSAVersion keeps the version in two private static fields; without clearing them, a
            // version read by an earlier test would hide the one written here.
            foreach (string field in new[] { "s_vsaVersion", "s_vsaVersionAsInt" })
            {
                FieldInfo cache = typeof(VSAVersion).GetField(field, BindingFlags.NonPublic | BindingFlags.Static);
                // The string cache goes back to null and the integer cache to 0, as the fields
                // start before the first read.
                cache.SetValue(null, field == "s_vsaVersion" ? null : (object)0);
            }
            // Rows are deleted in all three tables before inserting, so a test that removed some
            // of them cannot cause duplicate keys here.
            Db.Execute("DELETE FROM administrators WHERE adminName IN ('master', 'operator')");
            Db.Execute("DELETE FROM adminIdTab WHERE adminName IN ('master', 'operator')");
            Db.Execute("DELETE FROM appSession WHERE appSessionId IN (@master, @operator)", "master", MasterSession, "operator", OperatorSession);
            // Type 2 is the administrator that the tests expect to report IsMaster; the operator
            // below is type 1 and has NULL names, to exercise the full-name fallback.
            Db.Execute("INSERT INTO administrators (adminName, adminType, firstName, lastName, lastAdminScopeStr, partitionStr) VALUES ('master', 2, 'Mara', 'Ster', '5', '1')");
            Db.Execute("INSERT INTO administrators (adminName, adminType, firstName, lastName, lastAdminScopeStr, partitionStr) VALUES ('operator', 1, NULL, NULL, '6', '1')");
            Db.Execute("INSERT INTO adminIdTab (adminId, adminName, sessionId) VALUES (7001, 'master', @session)", "session", MasterSession);
            Db.Execute("INSERT INTO adminIdTab (adminId, adminName, sessionId) VALUES (7002, 'operator', @session)", "session", OperatorSession);
            // The master session expires ten minutes after the reset and carries group 3, which
            // surfaces as CurrentGroupId.
            Db.Execute("INSERT INTO appSession (appSessionId, adminId, adminGroupId, partitionStr, sessionexpiration) VALUES (@session, 7001, 3, '1', @expires)",
                "session", MasterSession, "expires", DateTime.Now.AddMinutes(10));
            // The operator session expired ten minutes before the reset, so expiry tests can see a
            // negative time left.
            Db.Execute("INSERT INTO appSession (appSessionId, adminId, adminGroupId, partitionStr, sessionexpiration) VALUES (@session, 7002, 4, '1', @expires)",
                "session", OperatorSession, "expires", DateTime.Now.AddMinutes(-10));
            // Replaces any current request with one that has no query, so nothing carries a
            // session id until a test asks for one.
            Request("");
        }

        /// <summary>
        /// Makes the current request with the given query (a cookie cannot be made outside a hosted site).
        /// </summary>
        public static HttpContext Request(string query)
        {
            // The response writes into a StringWriter that is discarded; a test that needs the
            // output builds its own context instead.
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/Jobs.ashx", query), new HttpResponse(new StringWriter()));
            return HttpContext.Current;
        }
    }

    public class AdminTests : IDisposable
    {
        public AdminTests()
        {
            // 9050312 is the version most tests run under; the older-version test resets with a
            // smaller one.
            Site.Reset(9050312);
            Db.Execute("DELETE FROM adminDefaults WHERE adminName IN ('master', 'operator')");
            // Only master gets a display-defaults row; the operator has none, which the by-id test
            // expects to read back as a zero offset.
            Db.Execute("INSERT INTO adminDefaults (adminName, tzMinOffset, tzClientMinOffset, adminTimePref, vncFlags, kVncFlags) VALUES ('master', 60, -120, 2, 3, 8)");
            // Group memberships for both administrators and 7003 are cleared so the capability and
            // sharing tests start with no groups.
            Db.Execute("DELETE FROM adminGroupAcl WHERE adminId IN (7001, 7002, 7003)");
        }

        /// <summary>
        /// Runs after each test, restoring the version and the administrator rows that a test may
        /// have changed or deleted.
        /// </summary>
        public void Dispose()
        {
            Site.Reset(9050312);
        }

        [Fact]
        public void IdentifiesTheSignedInAdministrator()
        {
            // GetLoggedInAdminInfo without an argument finds the session through this query value.
            Site.Request("sessionId=" + Site.MasterSession);

            AdminInfo admin = AdminInfo.GetLoggedInAdminInfo();

            Assert.Equal(7001, admin.ID);
            Assert.Equal("master", admin.Name);
            Assert.True(admin.IsMaster);
            Assert.Equal("Mara Ster", admin.FullName);
            // SessionScope and PartitionId come from the seeded lastAdminScopeStr '5' and
            // partitionStr '1'.
            Assert.Equal("5", admin.SessionScope);
            Assert.Equal("1", admin.PartitionId);
            // 60 and -120 are tzMinOffset and tzClientMinOffset from the adminDefaults row seeded
            // in the constructor.
            Assert.Equal(60, admin.TimeZoneOffset);
            Assert.Equal(-120, admin.TimeZoneOffsetFromUTC);
            Assert.Equal(AdminInfo.AdminTimePrefEnum.Fixed, admin.AdminTimePref);
            // The seeded vncFlags value 3 is expected to read as these two flags together, and
            // kVncFlags 8 as the single tray flag.
            Assert.Equal(AdminInfo.WinVNCPrefs.LimitTo64Colors | AdminInfo.WinVNCPrefs.DefaultToFullScreen, admin.WinVNCPreferences);
            Assert.Equal(AdminInfo.KVNCPrefs.HideTrayIcon, admin.KVNCPreferences);
            Assert.Equal(3, admin.CurrentGroupId);
        }

        [Fact]
        public void FindsAdministratorsByIdAndByName()
        {
            AdminInfo byId = AdminInfo.GetAdminInfoById(7002);
            Assert.Equal("operator", byId.Name);
            Assert.False(byId.IsMaster);
            // With NULL first and last names the full name falls back to the administrator name.
            Assert.Equal("operator", byId.FullName);
            Assert.Equal(0, byId.TimeZoneOffset);

            Assert.Equal(7001, AdminInfo.GetAdminInfoByName("master").ID);
            // An unknown name returns the shared Empty instance itself, not a new blank object, so
            // Assert.Same compares references.
            Assert.Same(AdminInfo.Empty, AdminInfo.GetAdminInfoByName("nobody"));

            // By-name lookup needs the adminIdTab row as well as the administrators row; without
            // it the result is Empty.
            Db.Execute("DELETE FROM adminIdTab WHERE adminName = 'operator'");
            Assert.Same(AdminInfo.Empty, AdminInfo.GetAdminInfoByName("operator"));
        }

        [Fact]
        public void IdentifiesTheSignedInAdministratorThroughTheOlderUtilities()
        {
            // The older utilities take the session id as a string argument instead of reading the
            // request.
            Pridavex.SB.ServerInclude.AdminInfo admin = DatabaseUtilities.GetLoggedInAdminInfo(Site.MasterSession.ToString());

            Assert.Equal(7001, admin.ID);
            Assert.Equal("master", admin.Name);
            Assert.True(admin.IsMaster);
            // The operator session has already expired, yet its administrator id is still
            // returned.
            Assert.Equal(7002, DatabaseUtilities.GetLoggedInAdminId(Site.OperatorSession.ToString()));
            Assert.Equal("operator", DatabaseUtilities.GetAdminInfo(7002).Name);
            Assert.Equal(7001, DatabaseUtilities.GetAdminInfo("master").ID);
            Assert.Equal(60, DatabaseUtilities.GetTimeZoneOffset(admin));
            // Session 1 has no appSession row, so the older lookup also answers with its own Empty
            // instance.
            Assert.Same(Pridavex.SB.ServerInclude.AdminInfo.Empty, DatabaseUtilities.GetLoggedInAdminInfo("1"));

            Db.Execute("DELETE FROM adminIdTab WHERE adminName = 'operator'");
            // Unlike the newer by-name lookup, the older GetAdminInfo still finds the operator
            // after its adminIdTab row is gone.
            Assert.Equal("operator", DatabaseUtilities.GetAdminInfo("operator").Name);
        }

        [Fact]
        public void ReadsTheSessionAndItsExpiry()
        {
            Site.Request("sessionId=" + Site.MasterSession);

            Assert.Equal(Site.MasterSession, VSASession.GetSessionId());
            int milliseconds = VSASession.GetMilliSecondUntilSessionExpires();
            // The session was stored as ten minutes after Reset, so the time left lies between
            // nine and ten minutes, allowing for time spent by the test.
            Assert.InRange(milliseconds, 9 * 60 * 1000, 10 * 60 * 1000);
            // 1200 is the sessionPeriod written by Reset.
            Assert.Equal(1200u, VSASession.GetSessionExpirationTimeInSeconds());
        }

        [Fact]
        public void TakesTheSessionFromALongLogonGuidBeforeTheRequestValue()
        {
            // With the longer logon guid, the session comes from the guid and the sessionId value
            // in the same query is ignored.
            Site.Request("apiLogonGuid=0123456789-00070002&sessionId=70001");
            Assert.Equal(Site.OperatorSession, VSASession.GetSessionId());

            // The short guid is not used, so the sessionId value 70001 decides.
            Site.Request("apiLogonGuid=00070002&sessionId=70001");
            Assert.Equal(Site.MasterSession, VSASession.GetSessionId());

            Site.Request("");
            // No query gives session 0, and the logged-in lookup then returns the Empty instance.
            Assert.Equal(0, VSASession.GetSessionId());
            Assert.Same(AdminInfo.Empty, AdminInfo.GetLoggedInAdminInfo());
        }

        [Fact]
        public void CountsAnExpiredOrUnknownSessionAsNoTimeLeft()
        {
            Site.Request("sessionId=" + Site.OperatorSession);
            // The operator session ended ten minutes ago, so the time left is about minus ten
            // minutes, not clamped to zero.
            Assert.InRange(VSASession.GetMilliSecondUntilSessionExpires(), -11 * 60 * 1000, -9 * 60 * 1000);

            Site.Request("sessionId=1");
            // A session without a row answers -1 instead of a time.
            Assert.Equal(-1, VSASession.GetMilliSecondUntilSessionExpires());

            Db.Execute("UPDATE siteParams SET sessionPeriod = NULL");
            // With no period stored, the expiration falls back to 1800 seconds.
            Assert.Equal(1800u, VSASession.GetSessionExpirationTimeInSeconds());
        }

        [Fact]
        public void IdentifiesAnAgentUserLoginWithAnIdMadeFromItsGuid()
        {
            // Removes agent logins left by an earlier run so each session id has one userLogon
            // row.
            Db.Execute("DELETE FROM userLogon WHERE sessionId IN (70011, 70012)");
            // The local login's session row has no administrator, so the outer joins give a NULL admin id.
            Db.Execute("DELETE FROM appSession WHERE appSessionId = 70011; INSERT INTO appSession (appSessionId, adminId, partitionStr) VALUES (70011, NULL, '1')");
            // Session 70011 has an appSession row and a logonId; session 70012 has neither, and
            // the test expects the two to get different account types.
            Db.Execute("INSERT INTO userLogon (agentGuid, loginName, logonId, tzMinOffset, sessionId) VALUES (12, 'kim', 'icon', 30, 70011)");
            Db.Execute("INSERT INTO userLogon (agentGuid, loginName, logonId, tzMinOffset, sessionId) VALUES (13, 'lee', NULL, 0, 70012)");

            AdminInfo local = AdminInfo.GetLoggedInAdminInfo(70011);
            // The id is negative and is made from agentGuid 12; Name carries that guid as text.
            Assert.Equal(-198, local.ID);
            Assert.Equal("12", local.Name);
            Assert.Equal(AdminInfo.AccountType.LocalVSAUserLogin, local.AdminType);
            Assert.Equal("kim", local.LoginName);
            // The offset comes from userLogon.tzMinOffset, not from adminDefaults.
            Assert.Equal(30, local.TimeZoneOffset);
            Assert.Equal(AdminInfo.AccountType.RemoteVSAUserLogin, AdminInfo.GetLoggedInAdminInfo(70012).AdminType);
        }

        [Fact]
        public void ReadsTheSessionFromTheAdministratorRowsBeforeVersion59()
        {
            // Resetting to a version below 5.9 also clears the cached version, so the lookup takes
            // the older path.
            Site.Reset(5080000);

            AdminInfo admin = AdminInfo.GetLoggedInAdminInfo(Site.OperatorSession);

            Assert.Equal(7002, admin.ID);
            // Under this version the scope reads as "0" even though the operator's stored
            // lastAdminScopeStr is '6'.
            Assert.Equal("0", admin.SessionScope);
            Assert.Equal("1", admin.PartitionId);
            // The operator's expired appSession row does not stop the lookup on this path.
            Assert.Equal("operator", admin.FullName);
        }

        [Fact]
        public void AnswersASessionIdThatIsNotANumberWithAnError()
        {
            // The response writes into this writer so the error text can be read afterwards.
            StringWriter output = new StringWriter();
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/Jobs.ashx", "sessionId=x1"), new HttpResponse(output));

            try
            {
                // A non-numeric session id writes a JSON error and ends the response.
                VSASession.GetSessionId();
            }
            catch (Exception)
            {
                // Response.End ends the request by throwing.
            }

            // The whole response body is compared, so any extra output before or after the JSON
            // would fail this.
            Assert.Equal("{ \"success\": false, \"msg\": \"Invalid SessionId\" }", output.ToString());
        }

        [Fact]
        public void AllowsACapabilityWhileOneOfTheAdministratorsGroupsIsNotDenied()
        {
            // Clearing both tables for capability 701 keeps reruns from finding an old label or
            // access row.
            Db.Execute("DELETE FROM funcList WHERE id = 701");
            Db.Execute("DELETE FROM funcAccess WHERE id = 701");
            Db.Execute("INSERT INTO funcList (id, label) VALUES (701, 'Run backups')");
            // The operator is put in groups 31 and 32; only 31 gets an access row, so 32 is still
            // not denied.
            Db.Execute("INSERT INTO adminGroupAcl (adminId, adminGroupId) VALUES (7002, 31)");
            Db.Execute("INSERT INTO adminGroupAcl (adminId, adminGroupId) VALUES (7002, 32)");
            Db.Execute("INSERT INTO funcAccess (id, adminGroupId) VALUES (701, 31)");

            // The capability is looked up by its label, and the operator is found through the
            // session id string.
            Assert.True(DatabaseUtilities.IsCapabilityAllowedForCurrentAdmin("Run backups", Site.OperatorSession.ToString()));

            // Once every group of the operator has an access row, the capability is refused.
            Db.Execute("INSERT INTO funcAccess (id, adminGroupId) VALUES (701, 32)");
            Assert.False(DatabaseUtilities.IsCapabilityAllowedForAdminId("Run backups", 7002));
            // Master has no group memberships after the constructor, and with no groups the
            // capability is refused.
            Assert.False(DatabaseUtilities.IsCapabilityAllowedForAdminId("Run backups", 7001));
        }

        [Fact]
        public void MovesSharingFromTheTemporaryTableToTheObject()
        {
            // The three sharing tables are emptied so only the rows below take part.
            Db.Execute("DELETE FROM sharedObject");
            Db.Execute("DELETE FROM sharedObjectSecurity");
            Db.Execute("DELETE FROM sharedObjectSecurityTemp");
            Db.Execute("INSERT INTO sharedObject (ID, name, ShareAll, ReadWrite) VALUES (41, 'Nightly report', 0, 0)");
            // The row marked TempRowIsShareValues carries the object's own ShareAll and ReadWrite
            // values, 1 and 2, instead of a grant.
            Db.Execute("INSERT INTO sharedObjectSecurityTemp (ID, AdminID, ObjectType, ShareAll, ReadWrite, TempRowIsShareValues) VALUES (7001, 0, 3, 1, 2, 1)");
            // The other two rows grant access: 7002 is an administrator id and 32 is a group id
            // that 7003 joins below.
            Db.Execute("INSERT INTO sharedObjectSecurityTemp (ID, AdminID, ObjectType, ShareAll, ReadWrite, TempRowIsShareValues) VALUES (7001, 7002, 3, 0, 0, 0)");
            Db.Execute("INSERT INTO sharedObjectSecurityTemp (ID, AdminID, ObjectType, ShareAll, ReadWrite, TempRowIsShareValues) VALUES (7001, 32, 3, 0, 0, 0)");
            Db.Execute("INSERT INTO adminGroupAcl (adminId, adminGroupId) VALUES (7003, 32)");

            // Moves the temp rows keyed 7001 onto object 41 of type 3: the share values go onto
            // sharedObject and the grants into sharedObjectSecurity.
            DatabaseUtilities.TransferSecurityFromTempTable("sharedObjectSecurityTemp", "sharedObjectSecurity", "sharedObject", 3, 41, "7001");

            Assert.Equal(1, Convert.ToInt32(Db.Scalar("SELECT ShareAll FROM sharedObject WHERE ID = 41")));
            Assert.Equal(2, Convert.ToInt32(Db.Scalar("SELECT ReadWrite FROM sharedObject WHERE ID = 41")));
            // The move empties the temporary table.
            Assert.Equal(0, Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM sharedObjectSecurityTemp")));
            Assert.True(DatabaseUtilities.AdminHasAccessToObject(41, 3, "sharedObjectSecurity", "7002"));
            // 7003 gets access only through membership in group 32.
            Assert.True(DatabaseUtilities.AdminHasAccessToObject(41, 3, "sharedObjectSecurity", "7003"));
            // 7001 is the key of the temp rows, not a grantee, so it gets no access.
            Assert.False(DatabaseUtilities.AdminHasAccessToObject(41, 3, "sharedObjectSecurity", "7001"));
            // Access is tied to the object type as well as the id; type 4 finds nothing.
            Assert.False(DatabaseUtilities.AdminHasAccessToObject(41, 4, "sharedObjectSecurity", "7002"));

            // Removes every grant for object 41 of type 3.
            DatabaseUtilities.DeleteSecurityEntriesForObject("sharedObjectSecurity", 41, 3);
            Assert.False(DatabaseUtilities.AdminHasAccessToObject(41, 3, "sharedObjectSecurity", "7002"));
        }

        [Fact]
        public void RefusesATableNameThatIsNotAPlainName()
        {
            // A table name holding more than a plain name is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => DatabaseUtilities.RemoveTemporarySecurityEntries("sharedObjectSecurityTemp; DROP TABLE users", 7001, 3));
        }
    }
}
