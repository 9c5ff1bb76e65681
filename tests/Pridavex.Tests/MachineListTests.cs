/*
 * Every test reseeds seven machines, two administrators and their sessions. It then drives
 * machine-list paging, the machChecks selection, the insert, update and delete operators, group
 * filters and access checks. The code under test finds its session through the sessionId in the
 * query of HttpContext.Current. Request and Handle set that context before each call. Most tests
 * end by checking that no temporary tables named machine% or machCheck% remain in tempdb.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.SessionState;
using Newtonsoft.Json.Linq;
using Pridavex.SB.VSAInterop.Browser;
using Pridavex.SB.VSAInterop.MachineList;
using Pridavex.SB.VSAInterop.Security;
using Xunit;

namespace Pridavex.Tests
{
    public class MachineListTests
    {
        /// <summary>
        /// These values match the seeded rows. The session IDs are the appSession and adminIdTab
        /// session keys, and the admin IDs are the adminIdTab IDs.
        /// </summary>
        private const int MasterSession = 90901, OperatorSession = 90902, MasterId = 9001, OperatorId = 9002;

        /// <summary>
        /// Handle always uses the master session. Its admin group 1 has no funcAccess row, so the
        /// remote-control check lets the request through.
        /// </summary>
        private class Handler : MachineListHandler
        {
            protected override FunctionAccess.TabId TabId { get { return FunctionAccess.TabId.LiveConnect; } }
            protected override FunctionAccess.FunctionId FunctionId { get { return FunctionAccess.FunctionId.RemoteControl; } }
            protected override MachineListing Listing { get { return new MachineListing(); } }
        }

        /// <summary>Pages by agent, then lists up to two log rows of each agent on the page.</summary>
        private class LogListing : MachineListing
        {
            /// <summary>
            /// Joins each agent to its errorLog rows and sorts by display name and then
            /// description. Each agent keeps at most two rows, ranked by description.
            /// </summary>
            private class LogFragment : SqlFragment
            {
                public override string SelectClause { get { return "l.Description"; } }
                public override string JoinClause(string baseTableAlias) { return "INNER JOIN errorLog l ON l.agentGuid = " + baseTableAlias + ".agentGuid"; }
                public override string[] OrderBy { get { return new[] { "displayName", "Description" }; } }
                public override int? LimitRowsPerAgent { get { return 2; } }
                public override string LimitRowsPerAgentPartitionOrder { get { return "l.Description"; } }
            }

            /// <summary>
            /// The pager uses only the standard fragment, so pages count agents and not log rows.
            /// </summary>
            protected override SqlFragment[] PagerSqlFragments { get { return new SqlFragment[] { new StandardSqlFragment() }; } }
            protected override SqlFragment[] SqlFragments { get { return new SqlFragment[] { new StandardSqlFragment(), new LogFragment() }; } }
        }

        /// <summary>
        /// Sets userName to "new" on credential rows of the chosen machines. The test shows that a
        /// chosen machine with no credential row gets one inserted.
        /// </summary>
        private class RenameOperator : InsertOrUpdateMachinesOperator
        {
            public RenameOperator(bool shouldSelectAll, string exceptionList) : base(shouldSelectAll, exceptionList) { }
            protected override string TableToChange { get { return "credential"; } }
            protected override string AdditionalWhereClauseOnSelect { get { return "userName <> 'locked'"; } }
            protected override string DuplicateAvoidanceClause { get { return "userName IS NOT NULL"; } }
            protected override Dictionary<string, object> ColumnsToSet { get { return new Dictionary<string, object> { { "userName", "new" } }; } }
        }

        /// <summary>
        /// Deletes the credential rows of the chosen machines.
        /// </summary>
        private class ForgetOperator : DeleteMachinesOperator
        {
            public ForgetOperator(bool shouldSelectAll, string exceptionList) : base(shouldSelectAll, exceptionList) { }
            protected override string TableToDeleteFrom { get { return "credential"; } }
        }

        /// <summary>
        /// Seven machines m1..m7 (agents 9101..9107): m1-m5 in group ml.a, m6-m7 in ml.b. The master sees every
        /// group, the operator only ml.a; the operator's role 77 is denied remote control.
        /// </summary>
        private static void Seed(int rowsPerPage, int startRow)
        {
            // Clearing every table these tests touch keeps rows from one test out of the next.
            foreach (string table in new[] { "siteParams", "administrators", "adminIdTab", "appSession", "groupIdMap", "machNameTab", "users", "agentState", "machChecks", "credential", "funcAccess", "errorLog" })
            {
                Db.Execute("DELETE FROM " + table);
            }
            Db.Execute("INSERT INTO siteParams (serverName, VSAVersion, sessionPeriod) VALUES ('T', 9050312, 1800)");
            Db.Execute("INSERT INTO administrators (adminName, adminType) VALUES ('mlMaster', 2), ('mlOperator', 1)");
            Db.Execute("INSERT INTO adminIdTab (adminId, adminName, sessionId) VALUES (9001, 'mlMaster', 90901), (9002, 'mlOperator', 90902)");
            // Both sessions get the same page size and start row. The master has admin group 1 and
            // the operator has group 77.
            Db.Execute("INSERT INTO appSession (appSessionId, adminId, partitionStr, rowPerPage, startRow, adminGroupId) VALUES (90901, 9001, '1', @rows, @start, 1), (90902, 9002, '1', @rows, @start, 77)", "rows", rowsPerPage, "start", startRow);
            // '*' gives the master every group. ml.b belongs to another admin, so the operator
            // reaches only ml.a.
            Db.Execute("INSERT INTO groupIdMap (groupId, adminName) VALUES ('*', 'mlMaster'), ('ml.a', 'mlOperator'), ('ml.b', 'someoneElse')");
            Db.Execute("INSERT INTO funcAccess (id, adminGroupId) VALUES (170100, 77)");
            for (int i = 1; i <= 7; i++)
            {
                // Agents 9101 to 9105 go in group ml.a and 9106 to 9107 in ml.b.
                Db.Execute("INSERT INTO machNameTab (agentGuid, agentGuidStr, displayName, groupName) VALUES (@guid, @guidStr, @name, @group)",
                    "guid", 9100 + i, "guidStr", (9100 + i).ToString(), "name", "m" + i, "group", i <= 5 ? "ml.a" : "ml.b");
                Db.Execute("INSERT INTO users (agentGuid) VALUES (@guid)", "guid", 9100 + i);
                // online = 1 is what gives the icon 1.gif checked in the paging test.
                Db.Execute("INSERT INTO agentState (agentGuid, online) VALUES (@guid, 1)", "guid", 9100 + i);
            }
        }

        private static HttpContext Request(int sessionId, string query = "")
        {
            // With an empty query the string starts with "&sessionId=", which still parses.
            HttpContext context = new HttpContext(new HttpRequest("", "http://localhost/MachineList.ashx", query + "&sessionId=" + sessionId), new HttpResponse(new StringWriter()));
            // A bare HttpContext has no session state. This attaches an in-process session so code
            // that reads HttpContext.Session finds one.
            SessionStateUtility.AddHttpSessionStateToContext(context, new HttpSessionStateContainer("test", new SessionStateItemCollection(),
                new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            HttpContext.Current = context;
            return context;
        }

        private static JObject Handle(string query)
        {
            StringWriter output = new StringWriter();
            // The handler writes JSON into the response writer, which is then parsed.
            HttpContext context = new HttpContext(new HttpRequest("", "http://localhost/MachineList.ashx", query + "&sessionId=" + MasterSession), new HttpResponse(output));
            HttpContext.Current = context;
            new Handler().ProcessRequest(context);
            return JObject.Parse(output.ToString());
        }

        private static string[] Names(JObject json)
        {
            return json["machines"].Select(m => (string)m["name"]).ToArray();
        }

        private static string Rows(string sql, params object[] nameValues)
        {
            return String.Join(",", Db.Table(sql, nameValues).Rows.Cast<System.Data.DataRow>().Select(r => String.Join(":", r.ItemArray)));
        }

        private static string MachChecks(int adminId)
        {
            return Rows("SELECT agentGuid FROM machChecks WHERE sessionAdminId = @id ORDER BY agentGuid", "id", adminId);
        }

        private static int TempTables()
        {
            // AND binds tighter than OR, so the "<> 'machChecks'" test applies only to the
            // machCheck% pattern.
            return Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM tempdb.dbo.sysobjects WHERE name LIKE 'machine%' OR name LIKE 'machCheck%' AND name <> 'machChecks'"));
        }

        [Fact]
        public void HandlerListsTheSessionsPageOfMachinesAndOneHeaderPerPage()
        {
            // Three rows per page with start row 3, counted from 0, gives the page m4, m5, m6 at
            // indexes 3 to 5.
            Seed(3, 3);

            JObject page = Handle("");
            Assert.Equal(new[] { "m4", "m5", "m6" }, Names(page));
            Assert.Equal("9104", (string)page["machines"][0]["agentGuid"]);
            Assert.Equal("/images/agentStatus/1.gif", (string)page["machines"][0]["icon"]);
            Assert.Equal(3, (int)page["meta"]["startIndex"]);
            Assert.Equal(5, (int)page["meta"]["endIndex"]);

            JObject headers = Handle("outputHeadersOnly=True");
            // In header mode there is one entry per page, holding the first machine of that page.
            // Pages start at 0, 3 and 6 and end at 2, 5 and 6, since the last page has only one
            // row.
            Assert.Equal(new[] { "m1", "m4", "m7" }, Names(headers));
            Assert.Equal(new[] { 2, 5, 6 }, headers["machines"].Select(m => (int)m["pageEndIndex"]).ToArray());
            Assert.Equal(3, (int)headers["meta"]["pageIndexFromSession"]);
            Assert.Equal(0, TempTables());
        }

        [Fact]
        public void PagesStopAtTheEndAndLimitTheRowsOfEachAgent()
        {
            // Start row 6 gives the last page, holding only m7. endIndex is 6, not 8.
            Seed(3, 6);
            Request(MasterSession);
            JObject last = JObject.Parse(new MachineListing().GetMachineListJson());
            Assert.Equal(new[] { "m7" }, Names(last));
            Assert.Equal(6, (int)last["meta"]["endIndex"]);

            for (int i = 1; i <= 3; i++)
            {
                Db.Execute("INSERT INTO errorLog (agentGuid, Description) VALUES (9107, @d), (9101, @d)", "d", "e" + i);
            }
            JObject logs = JObject.Parse(new LogListing().GetMachineListJson());
            // Only m7 (9107) is on the page, so the rows of 9101 stay out. The two-row limit keeps
            // e1 and e2 and drops e3.
            Assert.Equal(new[] { "e1", "e2" }, logs["machines"].Select(m => (string)m["Description"]).ToArray());

            Db.Execute("UPDATE appSession SET startRow = 9");
            // A start row past the seven machines gives an empty list.
            Assert.Empty(JObject.Parse(new LogListing().GetMachineListJson())["machines"]);
            Assert.Equal(0, TempTables());
        }

        [Fact]
        public void SelectionKeepsExactlyTheChosenMachinesAndOperatorsChangeOnlyThem()
        {
            Seed(10, 0);
            Request(MasterSession);

            // true selects every visible machine except those listed. The list may hold spaces and
            // a trailing comma. Here 9102 and 9104 are left out.
            FilteredTableGenerator.SetupMachChecksTable(MasterId, true, "9102, 9104,");
            Assert.Equal("9101,9103,9105,9106,9107", MachChecks(MasterId));
            // false selects only the listed machines.
            FilteredTableGenerator.SetupMachChecksTable(MasterId, false, "9102,9104");
            Assert.Equal("9102,9104", MachChecks(MasterId));
            FilteredTableGenerator.SetupMachChecksTable(MasterId, true, "");
            Assert.Equal("9101,9102,9103,9104,9105,9106,9107", MachChecks(MasterId));
            // An empty list with false is rejected, as are a non-number entry and a null flag.
            Assert.Throws<ArgumentException>(() => FilteredTableGenerator.SetupMachChecksTable(MasterId, false, ""));
            Assert.Throws<ArgumentException>(() => FilteredTableGenerator.SetupMachChecksTable(MasterId, true, "9102,x"));
            Assert.Throws<ArgumentException>(() => FilteredTableGenerator.SetupMachChecksTable(MasterId, null, ""));
            // The ASPInterop version rejects the bad list too.
            Assert.Throws<ArgumentException>(() => ASPInterop.SetupMachChecksTable(true, "9102,x", "/userListWhere.asp"));

            Request(OperatorSession);
            FilteredTableGenerator.SetupMachChecksTable(OperatorId, true, "");
            // The operator's selection covers only ml.a, which is 9101 to 9105.
            Assert.Equal("9101,9102,9103,9104,9105", MachChecks(OperatorId));

            Db.Execute("INSERT INTO credential (agentGuid, userName) VALUES (9101, 'old'), (9102, 'old'), (9106, 'other')");
            // 9101 changes from old to new, and 9103 gets a new row with new. 9102 and 9106 stay
            // as they are.
            new RenameOperator(false, "9101,9103").Operate();
            Assert.Equal("9101:new,9102:old,9103:new,9106:other", Rows("SELECT agentGuid, userName FROM credential ORDER BY agentGuid"));
            // Deletes in the operator's scope except 9103, so 9101 and 9102 go. 9106 is in ml.b
            // and outside that scope, so it stays.
            new ForgetOperator(true, "9103").Operate();
            Assert.Equal("9103,9106", Rows("SELECT agentGuid FROM credential ORDER BY agentGuid"));
            Assert.Equal(0, TempTables());
        }

        [Fact]
        public void GroupsAreTheSelectedFilterAndTheGroupsOfTheSessionsScope()
        {
            Seed(10, 0);
            // Setting each scope to the admin's own name links each administrator to its
            // groupIdMap rows.
            Db.Execute("UPDATE administrators SET lastAdminScopeStr = adminName");
            Db.Execute("UPDATE groupIdMap SET adminScopeFK = adminName");
            Db.Execute("DELETE FROM machGroup");
            // Inserted with ml.b first. The partition 2 group "other" is not expected in either
            // list.
            Db.Execute("INSERT INTO machGroup (groupName, partitionId) VALUES ('ml.b', 1), ('ml.a', 1), ('other', 2)");
            Db.Execute("DELETE FROM adminMachFil");
            // Only the operator has a saved filter, so the master's selected filter is empty.
            Db.Execute("INSERT INTO adminMachFil (adminId, groupIdFil) VALUES (@id, 'ml.a')", "id", OperatorId);

            Request(OperatorSession);
            Assert.Equal("ml.a", GroupFilter.GetSelectedGroupIdFilter());
            Assert.Equal(new[] { "ml.a" }, GroupFilter.GetValidGroupIdFilterListForAdmin().Cast<string>().ToArray());

            Request(MasterSession);
            Assert.Equal("", GroupFilter.GetSelectedGroupIdFilter());
            // The master gets both groups back sorted by name, not in the order they were
            // inserted.
            Assert.Equal(new[] { "ml.a", "ml.b" }, GroupFilter.GetValidGroupIdFilterListForAdmin().Cast<string>().ToArray());
        }

        [Fact]
        public void AdministratorsReachOnlyTheAgentsAndFunctionsOfTheirScope()
        {
            Seed(10, 0);
            HttpContext operatorRequest = Request(OperatorSession);
            // An empty GUID is allowed. "91o1" contains the letter o and is refused. 9106 is in
            // ml.b, outside the operator's scope.
            Assert.True(AgentGuidAccess.UserCanAccess(""));
            Assert.False(AgentGuidAccess.UserCanAccess("91o1"));
            Assert.True(AgentGuidAccess.UserCanAccess("9101"));
            Assert.False(AgentGuidAccess.UserCanAccess("9106"));
            Assert.False(FunctionAccess.UserCanAccess(OperatorSession.ToString(), FunctionAccess.TabId.LiveConnect, FunctionAccess.FunctionId.RemoteControl));
            Assert.True(FunctionAccess.UserCanAccess(OperatorSession.ToString(), FunctionAccess.TabId.LiveConnect, FunctionAccess.FunctionId.Chat));

            // A refused agent makes the call write the denial text into the current response.
            AgentGuidAccess.EndCurrentResponseIfUserCannotAccess("9106", true);
            Assert.Contains("You do not have rights to this agent", operatorRequest.Response.Output.ToString());

            Request(MasterSession);
            Assert.True(AgentGuidAccess.UserCanAccess("9106"));
            // This variant takes the session ID as a string rather than reading the current
            // request.
            Assert.Equal(new[] { "ml.a", "ml.b" }, Pridavex.SB.ServerInclude.DatabaseUtilities.GetValidGroupIdFilterListForAdmin(MasterSession.ToString()).Cast<string>().ToArray());
        }
    }
}
