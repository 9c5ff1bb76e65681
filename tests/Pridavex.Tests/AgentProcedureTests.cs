/*
 * Tests creating agent procedures and scheduling them both in the scriptAssignment table and as
 * calendar entries in orgCalendarSchedule joined to Hermes.Event. The constructor empties the
 * procedure and schedule tables, including every appSession row, then signs in an administrator
 * named 'procedures' through HttpContext.Current, so scheduling code that asks for the logged-in
 * administrator records that name. Some tests send requests to the Jobs.ashx endpoint through
 * PageHost and parse the new script id out of the text answer. The rest call ClassicScheduler,
 * HermesScheduler, ScriptUtilities, DatabaseUtilities and the script classes directly, and read
 * the rows back with Db.
 */
using System;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using Pridavex.SB.ServerInclude;
using Pridavex.SB.VSAInterop.Agent;
using Pridavex.SB.VSAInterop.AgentProcedure;
using Pridavex.SB.VSAInterop.AgentProcedure.Action;
using Pridavex.SB.VSAInterop.LiveConnectAPI;
using Pridavex.SB.VSAInterop.Scheduler;
using Xunit;

namespace Pridavex.Tests
{
    public class AgentProcedureTests
    {
        /// <summary>
        /// Two agent guids used as text; Other has no address rows, which the LiveConnect test
        /// relies on.
        /// </summary>
        private const string Agent = "75000000000000001";
        private const string Other = "75000000000000002";
        private const int AdminId = 7501;
        private const int SessionId = 75000001;
        /// <summary>
        /// A fixed future time, so stored execution times can be compared exactly.
        /// </summary>
        private static readonly DateTime When = new DateTime(2030, 1, 2, 3, 4, 5);

        public AgentProcedureTests()
        {
            // Inserts a site row only when none exists; a row written by another fixture is left
            // as it is.
            if (Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM siteParams")) == 0)
            {
                Db.Execute("INSERT INTO siteParams (serverName, VSAVersion) VALUES ('SITE', 9050312)");
            }
            foreach (string table in new[] { "scriptIdTab", "scriptIf", "scriptThenElse", "scriptAssignment", "scriptDoneAction", "orgCalendarSchedule", "Hermes.Event", "Hermes.EventInstance", "Hermes.EventInstanceHistory", "scriptPromptVars", "machChecks", "appSession" })
            {
                // Tables named Hermes.* sit in the Hermes schema; every listed table is emptied
                // whole, not just rows of this fixture.
                Db.Execute("DELETE FROM " + table);
            }
            Db.Execute("DELETE FROM adminIdTab WHERE adminId = @id", "id", AdminId);
            Db.Execute("DELETE FROM administrators WHERE adminName = 'procedures'");
            Db.Execute("INSERT INTO administrators (adminName, adminType) VALUES ('procedures', 2)");
            // The adminIdTab and appSession rows tie SessionId to AdminId, so the current request
            // resolves to the 'procedures' administrator.
            Db.Execute("INSERT INTO adminIdTab (adminId, adminName) VALUES (@id, 'procedures')", "id", AdminId);
            Db.Execute("INSERT INTO appSession (appSessionId, adminId) VALUES (@session, @id)", "session", SessionId, "id", AdminId);
            // The request carries only the session id; each test inherits this context unless it
            // sends its own request through PageHost.
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/Jobs.ashx", "sessionId=" + SessionId), new HttpResponse(new StringWriter()));
        }

        /// <summary>
        /// Builds a four-step procedure whose first step prompts for the variable 'folder', which
        /// the shell step then uses as #folder#; the prompt tests depend on that first step.
        /// </summary>
        private static long CreatePromptingScript(string name)
        {
            Script script = new Script();
            script.Name = name;
            script.AddAction(new DefineVariableBase(DefineVariableBase.VariableTypeEnum.ScriptPrompt, "Folder to clean", "folder"));
            script.AddAction(new UseCredentials(), true);
            script.AddAction(new ExecuteShellCommand("rmdir /S /Q #folder#", RunAs.User), true);
            script.AddAction(new ExecuteFile("#agentTempDir#\\clean.exe", "-n 14", RunAs.System, Continue.WithoutWaiting));
            // CreateScript writes the procedure and its steps, after which Id holds the new script
            // id.
            script.CreateScript();
            return script.Id;
        }

        private static DataTable Assignments(long scriptId)
        {
            // Ordering by agentGuid keeps row positions stable for tests that index Rows[0],
            // Rows[1] and so on.
            return Db.Table("SELECT agentGuid, execScriptTime, runcount, execPeriod, actionAdmin FROM scriptAssignment WHERE scriptId = @id ORDER BY agentGuid", "id", scriptId);
        }

        /// <summary>
        /// Converts columns 0 and 2 to int so the rows compare equal to arrays of boxed ints
        /// whatever numeric type the provider returns; a boxed long would not equal a boxed int.
        /// </summary>
        private static object[] Values(DataRow row)
        {
            object[] values = row.ItemArray;
            values[0] = Convert.ToInt32(values[0]);
            values[2] = Convert.ToInt32(values[2]);
            return values;
        }

        [Fact]
        public void TheCreateJobAddsAStepForEachActionGivenInTheRequest()
        {
            // Each group of query values becomes one step in this order: prompt and variable,
            // message, getFile and saveAs, registryKey, registryValue, run and args, removeFile,
            // audit; %5C decodes to a backslash and + to a space.
            string answer = PageHost.Current.Request("GET", "Jobs.ashx?job=procedureCreate&name=Tidy&prompt=Folder&variable=folder&message=Backup+now"
                + "&getFile=C:%5Cb.log&saveAs=b.log&registryKey=HKLM%5COld&registryValue=HKLM%5CX%5CY&run=tidy&args=-q&removeFile=tidy&audit=1", null);

            // The answer reports the new script id together with a count of eight actions; a
            // different count makes the match fail.
            long id = long.Parse(Regex.Match(answer, "scriptId=(\\d+) actions=8").Groups[1].Value);
            DataTable steps = Db.Table("SELECT stepNumber, teType, teFunc, teFuncParam1, teFuncParam2, teFuncParam3, contOnFail FROM scriptThenElse WHERE scriptId = @id ORDER BY stepNumber", "id", id);
            // Each expected row is stepNumber, teType, teFunc and three parameters, then
            // contOnFail.
            Assert.Equal(new object[] { 1, "0", 26, "0", "Folder", "folder", "0" }, Values(steps.Rows[0]));
            Assert.Equal(new object[] { 2, "0", 12, "Backup now", "1", "", "0" }, Values(steps.Rows[1]));
            Assert.Equal(new object[] { 3, "0", 22, "C:\\b.log", "b.log", "1", "0" }, Values(steps.Rows[2]));
            Assert.Equal(new object[] { 4, "0", 10, "HKLM\\Old", "", "", "0" }, Values(steps.Rows[3]));
            Assert.Equal(new object[] { 5, "0", 9, "HKLM\\X\\Y", "", "", "0" }, Values(steps.Rows[4]));
            Assert.Equal(new object[] { 6, "0", 50, "tidy", "-q", "0", "0" }, Values(steps.Rows[5]));
            Assert.Equal(new object[] { 7, "0", 49, "tidy", "", "", "0" }, Values(steps.Rows[6]));
            Assert.Equal(new object[] { 8, "0", 19, "", "", "", "0" }, Values(steps.Rows[7]));
        }

        [Fact]
        public void SchedulesReschedulesAndCancelsForOneAgent()
        {
            long id = CreatePromptingScript("Scheduled");

            long assignmentId = ClassicScheduler.ScheduleScript(id, Agent, When);
            DataTable rows = Assignments(id);
            // ScheduleScript returns the id of the new assignment row.
            Assert.True(assignmentId > 0);
            Assert.Equal(When, rows.Rows[0]["execScriptTime"]);
            Assert.Equal(1, Convert.ToInt32(rows.Rows[0]["runcount"]));
            // A plain schedule runs once with an 86400-second (24-hour) period and is recorded as
            // done by *System*, not by the signed-in administrator.
            Assert.Equal(86400, Convert.ToInt32(rows.Rows[0]["execPeriod"]));
            Assert.Equal("*System*", rows.Rows[0]["actionAdmin"]);

            // Rescheduling returns the number of rows changed: 1 for the scheduled script and 0
            // for an id with no assignment.
            Assert.Equal(1, ClassicScheduler.RescheduleScript(id, Agent, When.AddDays(1)));
            Assert.Equal(When.AddDays(1), Assignments(id).Rows[0]["execScriptTime"]);
            Assert.Equal(0, ClassicScheduler.RescheduleScript(id + 100, Agent, When));

            // Without duplicate: an existing row only gets the new time.
            ClassicScheduler.ScheduleScriptWithoutDuplicate(id, Agent, When.AddDays(2), 5, null, null);
            Assert.Equal(1, Assignments(id).Rows.Count);
            Assert.Equal(When.AddDays(2), Assignments(id).Rows[0]["execScriptTime"]);
            // The period 5 passed above does not turn into extra runs; the existing row keeps
            // runcount 1.
            Assert.Equal(1, Convert.ToInt32(Assignments(id).Rows[0]["runcount"]));

            // Cancelling removes the assignment row rather than marking it.
            ClassicScheduler.CancelScript(id, Agent);
            Assert.Equal(0, Assignments(id).Rows.Count);

            // Without duplicate and without a period: a new row runs once, with the 24-hour period.
            ClassicScheduler.ScheduleScriptWithoutDuplicate(id, Agent, When);
            Assert.Equal(86400, Convert.ToInt32(Assignments(id).Rows[0]["execPeriod"]));
        }

        [Fact]
        public void SchedulesForTheSelectedMachinesAndOnTheServer()
        {
            long id = CreatePromptingScript("Selected");
            Db.Execute("INSERT INTO machChecks (sessionAdminId, agentGuid) VALUES (@admin, @agent), (@admin, @other)", "admin", AdminId, "agent", Agent, "other", Other);

            // Schedules the script for every agent the given administrator has in machChecks and
            // records that administrator's name.
            ClassicScheduler.ScheduleScriptForAgentsInMachChecks(id, When, Pridavex.SB.VSAInterop.Admin.AdminInfo.GetLoggedInAdminInfo());
            // Schedules on the server as a row whose agentGuid is 123456789; the reschedule then
            // moves that row by one hour.
            ClassicScheduler.ScheduleScriptOnKServer(id, When);
            ClassicScheduler.RescheduleScriptOnKServer(id, When.AddHours(1));

            DataTable rows = Assignments(id);
            // Ordered by agentGuid, the server row comes before the two agents.
            Assert.Equal(new[] { "123456789", Agent, Other }, new[] { Convert.ToString(rows.Rows[0]["agentGuid"]), Convert.ToString(rows.Rows[1]["agentGuid"]), Convert.ToString(rows.Rows[2]["agentGuid"]) });
            Assert.Equal(When.AddHours(1), rows.Rows[0]["execScriptTime"]);
            // Rows made from machChecks carry the signed-in administrator's name, unlike the
            // *System* of ScheduleScript.
            Assert.Equal("procedures", rows.Rows[1]["actionAdmin"]);
        }

        [Fact]
        public void DeletesAProcedureWithItsSchedules()
        {
            long id = CreatePromptingScript("To delete");
            ClassicScheduler.ScheduleScript(id, Agent, When);
            // The script is scheduled both ways and given a done action, so the delete has to
            // reach every table listed below.
            HermesScheduler.ScheduleScript(id, Other, "{}");
            DatabaseUtilities.AddScriptDoneAction((int)id, "/done.aspx");

            ScriptUtilities.DeleteScriptByName("To delete");

            foreach (string table in new[] { "scriptIdTab", "scriptThenElse", "scriptAssignment", "scriptDoneAction", "orgCalendarSchedule" })
            {
                // Each table is checked by script id, so rows of procedures left by other tests do
                // not count.
                Assert.Equal(0, Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM " + table + " WHERE scriptId = @id", "id", id)));
            }
            // The Hermes event has no script id column, so the whole table must be empty.
            Assert.Equal(0, Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM Hermes.Event")));
        }

        [Fact]
        public void DeletesByIdOnlyTheProcedureOfThatId()
        {
            long id = CreatePromptingScript("Same name");
            // Two procedures share a name, so deleting by id must pick out one of them.
            long other = CreatePromptingScript("Same name");
            ClassicScheduler.ScheduleScript(id, Agent, When);

            ScriptUtilities.DeleteScriptById(id);

            // A script id without a procedure gives an empty name.
            Assert.Equal("", DatabaseUtilities.GetScriptNameFromId(id));
            Assert.Equal(0, Assignments(id).Rows.Count);
            Assert.Equal("Same name", DatabaseUtilities.GetScriptNameFromId(other));
        }

        [Fact]
        public void WritesAndCancelsACalendarSchedule()
        {
            long id = CreatePromptingScript("Calendar");

            HermesScheduler.ScheduleScript(id, Agent, "{\"start\":\"2030-01-02T03:04:05\"}");
            DataTable schedule = Db.Table("SELECT o.agentGuid, o.rowDesc, o.adminId, o.scheduleData, e.EventEndPoint, e.Data FROM orgCalendarSchedule o JOIN Hermes.Event e ON e.orgCalendarScheduleId = o.id WHERE o.scriptId = @id", "id", id);
            Assert.Equal(1, schedule.Rows.Count);
            Assert.Equal(Agent, Convert.ToString(schedule.Rows[0]["agentGuid"]));
            // The calendar row takes the procedure name as its description and the signed-in
            // administrator's id.
            Assert.Equal("Calendar", schedule.Rows[0]["rowDesc"]);
            Assert.Equal(AdminId, Convert.ToInt32(schedule.Rows[0]["adminId"]));
            // With no prompt values saved yet, the event data holds an empty scriptPromptVars
            // element.
            Assert.Contains("<scriptPromptVars />", (string)schedule.Rows[0]["Data"]);

            // Cancelling removes the calendar row and its Hermes event together.
            HermesScheduler.CancelScript(id, Agent);
            Assert.Equal(0, Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM orgCalendarSchedule")));
            Assert.Equal(0, Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM Hermes.Event")));
        }

        [Fact]
        public void CalendarScheduleOfAnUnknownProcedureFails()
        {
            Exception ex = Assert.Throws<Exception>(() => HermesScheduler.ScheduleScript(987654, Agent, "{}"));
            // The error names the missing procedure, and the check below shows no calendar row is
            // left behind.
            Assert.Equal("Scheduling agent procedure failed with error: Failed: there is no agent procedure with id 987654", ex.Message);
            Assert.Equal(0, Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM orgCalendarSchedule")));
        }

        [Fact]
        public void CalendarSchedulesAndCancelsForTheSelectedMachines()
        {
            long id = CreatePromptingScript("Calendar selected");
            Db.Execute("INSERT INTO machChecks (sessionAdminId, agentGuid) VALUES (@admin, @agent), (@admin, @other)", "admin", AdminId, "agent", Agent, "other", Other);
            // Classic rows are made first, so the cancel below is seen to clear scriptAssignment
            // as well.
            ClassicScheduler.ScheduleScriptForAgentsInMachChecks(id, When, Pridavex.SB.VSAInterop.Admin.AdminInfo.GetLoggedInAdminInfo());

            // One calendar schedule with a Hermes event is made for each of the two agents in
            // machChecks.
            HermesScheduler.ScheduleScriptForAgentsInMachChecksTable(id, "{}");
            Assert.Equal(2, Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM orgCalendarSchedule o JOIN Hermes.Event e ON e.orgCalendarScheduleId = o.id WHERE o.scriptId = @id", "id", id)));

            // The same parameters go to the four Hermes deletes and then to the scriptAssignment delete.
            HermesScheduler.CancelScriptForAgentsInMachChecksTable(id);
            Assert.Equal(0, Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM orgCalendarSchedule")));
            Assert.Equal(0, Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM Hermes.Event")));
            Assert.Equal(0, Assignments(id).Rows.Count);
        }

        [Fact]
        public void SchedulesAnEndPointAgainByItsDescriptionAndCancelsIt()
        {
            string description;
            // A description written as name|end point schedules that end point and hands back just
            // the name part.
            Assert.True(HermesScheduler.ScheduleHermesEndPoint("Nightly check|CheckEndPoint", "{}", Agent, out description));
            Assert.Equal("Nightly check", description);
            // Given only the description, the end point of the earlier schedule for this agent is
            // reused; for an agent without one the call answers false.
            Assert.True(HermesScheduler.ScheduleHermesEndPoint("Nightly check", "{}", Agent, out description));
            Assert.False(HermesScheduler.ScheduleHermesEndPoint("Nightly check", "{}", Other, out description));

            DataTable events = Db.Table("SELECT e.EventEndPoint, e.Data FROM orgCalendarSchedule o JOIN Hermes.Event e ON e.orgCalendarScheduleId = o.id WHERE o.agentGuid = @agent", "agent", Agent);
            Assert.Equal(2, events.Rows.Count);
            // The event data names the agent and the signed-in administrator.
            Assert.Equal("AgentGuid=" + Agent + ";AdminName=procedures", events.Rows[1]["Data"]);

            // Cancelling by end point for this agent removes all its calendar rows, both made
            // above.
            HermesScheduler.CancelHermesEndPoint("CheckEndPoint", Agent);
            Assert.Equal(0, Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM orgCalendarSchedule")));
        }

        [Fact]
        public void SavesPromptValues()
        {
            long id = CreatePromptingScript("Prompting");
            // An id without a procedure gives null instead of an empty prompt.
            Assert.Null(ScriptPrompt.GetPromptForScript(id + 100));

            ScriptPrompt prompt = ScriptPrompt.GetPromptForScript(id);
            Assert.Equal("Folder to clean", prompt.Variables[0].PromptText);

            // A child that executes its parent again: each script's prompts come once.
            long child = CreatePromptingScript("Prompting child");
            // Each script gets a step that runs the other, making a cycle; the lookup still
            // returns the prompts of each script just once.
            Db.Execute("INSERT INTO scriptThenElse (scriptId, teType, stepNumber, teFunc, teFuncParam1) VALUES (@id, '0', 9, 1, @child), (@child, '0', 9, 1, @id)", "id", id, "child", child);
            // A fresh lookup is needed here; prompt was read before the cycle and still has one
            // variable.
            Assert.Equal(2, ScriptPrompt.GetPromptForScript(id).Variables.Count);

            // Replacing the variable gives it a value to save; the name must match the one the
            // procedure prompts for.
            prompt.Variables[0] = new ScriptPrompt.Variable { Name = "folder", Value = "C:\\Old" };

            long assignmentId = ClassicScheduler.ScheduleScript(id, Agent, When);
            // The value is saved under the assignment id returned by ScheduleScript.
            prompt.SaveToScriptPromptVars(assignmentId);
            Assert.Equal("C:\\Old", Db.Scalar("SELECT varValue FROM scriptPromptVars WHERE scriptAssignmentId = @id AND varName = 'folder'", "id", assignmentId));

            HermesScheduler.ScheduleScript(id, Agent, "{}");
            long scheduleId = Convert.ToInt64(Db.Scalar("SELECT id FROM orgCalendarSchedule WHERE scriptId = @id", "id", id));
            // Saving into the calendar event writes the values into its Data as ~~name||value
            // inside the scriptPromptVars element.
            prompt.SaveToHermesEvent(scheduleId);
            Assert.Contains("<scriptPromptVars>~~folder||C:\\Old</scriptPromptVars>", (string)Db.Scalar("SELECT Data FROM Hermes.Event WHERE orgCalendarScheduleId = @id", "id", scheduleId));
        }

        [Fact]
        public void CreatesAndSchedulesTheLogCleaner()
        {
            // The cleaner is built for one agent, written as a three-step procedure and then
            // scheduled on that agent.
            CleanKLCLogsScript script = new CleanKLCLogsScript(Agent);
            script.CreateScript();
            script.ScheduleOn(Agent);

            Assert.Equal(3, Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM scriptThenElse WHERE scriptId = @id", "id", script.Id)));
            Assert.Equal(Agent, Convert.ToString(Assignments(script.Id).Rows[0]["agentGuid"]));
        }

        [Fact]
        public void CreatesTheLiveConnectStartProcedureOnlyWithAllItsProperties()
        {
            StartKLCScript script = new StartKLCScript();
            script.AgentGuid = Agent;
            script.IPAddress = "10.0.0.1";
            script.SessionId = "42";
            script.PortRange = "5721-5730";
            script.AgentOperatingSystem = OperatingSystemType.Windows;
            // Every property is set except SessionKey, so creation is refused.
            Exception ex = Assert.Throws<ArgumentException>(() => script.CreateScript());
            Assert.Equal("Must specify all properties before creating the Start KLC Script", ex.Message);
            // The refusal comes before anything is written, so no procedure row exists.
            Assert.Equal(0, Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM scriptIdTab")));

            script.SessionKey = "key";
            script.CreateScript();
            DataTable steps = Db.Table("SELECT teFunc, teFuncParam1, teFuncParam2, teFuncParam3 FROM scriptThenElse WHERE scriptId = @id", "id", script.Id);
            // The host step takes the address, port range, key and session id as arguments in that
            // order.
            Assert.Equal(new object[] { 40, "DllLiveConnectHost.dll", "-s 10.0.0.1 -p 5721-5730 -k key -i 42", "3" },
                new object[] { Convert.ToInt32(steps.Rows[0][0]), steps.Rows[0][1], steps.Rows[0][2], steps.Rows[0][3] });
        }

        [Fact]
        public void TheStartJobTakesTheConnectionOfTheAgentAndRefusesAnAgentWithoutAnAddress()
        {
            // Removing the agent port, p2p and STUN parameters makes the job use its own values,
            // such as port 5721 and the 5250-5266 range seen below.
            Db.Execute("DELETE FROM kserverParams WHERE paramName = 'agentPort' OR paramName LIKE 'p2p%' OR paramName LIKE '%Stun%'");
            Db.Execute("DELETE FROM serverInfo; INSERT INTO serverInfo (serverName, serverIp) SELECT serverName, '127.0.0.1' FROM siteParams");
            Db.Execute("DELETE FROM userIpInfo; INSERT INTO userIpInfo (agentGuid, ipAddress) VALUES (@agent, '10.1.2.3')", "agent", Agent);
            // The agent has a check-in address and a primary and secondary server; the job lists
            // those servers before the site server's address.
            Db.Execute("DELETE FROM agentState; INSERT INTO agentState (agentGuid, checkinIpAddress, primaryKServer, secondaryKServer) VALUES (@agent, '10.9.9.2', '10.9.9.1', '10.9.9.2')", "agent", Agent);

            string answer = PageHost.Current.Request("GET", "Jobs.ashx?job=procedureStartKLC&os=Windows&agentGuid=" + Agent, null);

            long id = long.Parse(Regex.Match(answer, "scriptId=(\\d+) ").Groups[1].Value);
            DataTable steps = Db.Table("SELECT teFuncParam1, teFuncParam2 FROM scriptThenElse WHERE scriptId = @id AND teFunc = 40 ORDER BY stepNumber", "id", id);
            // The first host step uses a generated 32-hex-digit key and a nine-digit id; both are
            // captured to check the second step.
            Match host = Regex.Match((string)steps.Rows[0][1], "^-s localhost -p 5250-5266 -k ([0-9a-f]{32}) -i (\\d{9})$");
            Assert.True(host.Success, (string)steps.Rows[0][1]);
            // The second step carries the same key and id, with each server address joined to port
            // 5721 and a STUN host.
            Assert.Equal("-s 10.9.9.1:5721,10.9.9.2:5721,127.0.0.1:5721 -p 5721 -l " + host.Groups[2] + " -d 5250-5266 -k " + host.Groups[1] + " -m stun.relay.example", steps.Rows[1][1]);
            Assert.Equal(Agent, Convert.ToString(Assignments(id).Rows[0]["agentGuid"]));

            // Other has no userIpInfo row, so the job answers with an address lookup error instead
            // of a script id.
            Assert.Contains("GetAgentIPAddressFailed failed for AgentGUID = " + Other, PageHost.Current.Request("GET", "Jobs.ashx?job=procedureStartKLC&os=Windows&agentGuid=" + Other, null));
        }

        [Fact]
        public void TheOlderUtilitiesScheduleOnTheServerAndDelete()
        {
            long id = CreatePromptingScript("Older");

            // The older utility takes the script id as an int; the null first argument does not
            // stop the server row from being written.
            DatabaseUtilities.ScheduleScriptOnKServer(null, (int)id, When);
            DatabaseUtilities.RescheduleScriptOnKServer((int)id, When.AddDays(2));
            DataTable rows = Db.Table("SELECT scriptName, execScriptTime, execPeriod FROM scriptAssignment WHERE scriptId = @id AND agentGuid = '123456789'", "id", id);
            // The older path also stores the procedure's name on the assignment and the 24-hour
            // period.
            Assert.Equal("Older", rows.Rows[0]["scriptName"]);
            Assert.Equal(86400, Convert.ToInt32(rows.Rows[0]["execPeriod"]));
            Assert.Equal(When.AddDays(2), rows.Rows[0]["execScriptTime"]);

            // Deleting by name through the older utilities removes the procedure and its
            // assignment rows.
            DatabaseUtilities.DeleteScriptByName("Older");
            Assert.Equal("", DatabaseUtilities.GetScriptNameFromId(id));
            Assert.Equal(0, Assignments(id).Rows.Count);
        }
    }
}
