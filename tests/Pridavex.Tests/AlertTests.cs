/*
 * Covers two alert paths. The first is AlertBase.Save, which writes an alertAction row and one
 * alertTuple row per parameter. The second is Alert.Post, which sends an alert and wraps the
 * answer in AlertRequestResponse. Test doubles supply the inputs: TestAlert fixes the id, the
 * parameters and whether to alert; FailingParameters throws partway through enumeration; and
 * TestResponse, built through Provide, fills a fixed response for each registration. Posting needs
 * a site version and an enabled alert status, which SeedAlertsCapableVersion stores. One test runs
 * Post in a fresh AppDomain and checks the answers it gives there.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data;
using Pridavex.AlertMgmt;
using Pridavex.SB.VSAInterop.Alert;
using Xunit;

namespace Pridavex.Tests
{
    public class AlertTests
    {
        /// <summary>
        /// Lets a test fix the three values Save consults: the alert type written to alertAction,
        /// the parameters that become tuples, and whether anything is saved at all.
        /// </summary>
        private class TestAlert : Pridavex.SB.ServerInclude.AlertBase
        {
            private readonly int m_alertId;
            private readonly bool m_shouldAlert;
            private readonly StringDictionary m_parameters;

            public TestAlert(int alertId, bool shouldAlert, StringDictionary parameters)
            {
                m_alertId = alertId;
                m_shouldAlert = shouldAlert;
                m_parameters = parameters;
            }

            protected override int AlertId { get { return m_alertId; } }
            protected override StringDictionary AlertParameters { get { return m_parameters; } }
            protected override bool ShouldAlert { get { return m_shouldAlert; } }
        }

        /// <summary>
        /// Yields one entry and then throws, so a save already under way fails after its first
        /// parameter. The test expects no alertAction row to remain afterwards.
        /// </summary>
        private class FailingParameters : StringDictionary
        {
            public override IEnumerator GetEnumerator()
            {
                yield return new DictionaryEntry("first", "1");
                throw new InvalidOperationException("no more parameters");
            }
        }

        private class TestResponse : AlertResponse
        {
            public TestResponse(int alertRegistrationId, string agentGuid) : base(alertRegistrationId, agentGuid) { }

            public override void Load()
            {
                CreateAlarm = true;
                CreateEmail = true;
                EmailToList = "ops@example.com,,desk@example.com,ops@example.com";
                // With a null agent GUID the script is not run, and
                // SystemResponseDropsTheScriptWhenNotRun then expects RunScriptId to read 0 even
                // though 88 is assigned next.
                RunScript = AgentGuid != null;
                RunScriptId = 88;
                RunScriptOnAgentGuid = "0";
            }
        }

        /// <summary>
        /// Has the provider shape Alert accepts, so each Alert builds a TestResponse for its own
        /// registration id and agent.
        /// </summary>
        private static AlertResponse Provide(int alertRegistrationId, string agentGuid)
        {
            return new TestResponse(alertRegistrationId, agentGuid);
        }

        private static void SeedAlertsCapableVersion()
        {
            // Execute returns the number of rows changed. When siteParams has no row yet, one is
            // inserted instead, so the version is present either way.
            if (Db.Execute("UPDATE siteParams SET VSAVersion = 6000000") == 0)
                Db.Execute("INSERT INTO siteParams (VSAVersion) VALUES (6000000)");
            // Enables alerts for agent ...01 so Post goes on to send rather than answer that
            // alerts are disabled.
            AlertUtil.SetAlertStatus("72000000000000000000000001", AlertStatus.Enabled);
        }

        private static int SavedAlerts(int alertType)
        {
            return Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM alertAction WHERE alertType = @alertType", "alertType", alertType));
        }

        [Fact]
        public void SaveWritesTheAlertWithItsTuples()
        {
            // The tuples are deleted first because the subquery finds them through their
            // alertAction rows.
            Db.Execute("DELETE FROM alertTuple WHERE id IN (SELECT id FROM alertAction WHERE alertType = 7201)");
            Db.Execute("DELETE FROM alertAction WHERE alertType = 7201");
            StringDictionary parameters = new StringDictionary();
            parameters.Add("agentGuid", "72000000000000000000000001");
            // A 4500-character message. The test expects it to be stored cut to 3000 characters.
            parameters.Add("message", new string('x', 4500));

            new TestAlert(7201, true, parameters).Save();

            int id = Convert.ToInt32(Db.Scalar("SELECT id FROM alertAction WHERE alertType = 7201"));
            DataTable tuples = Db.Table("SELECT tupleName, tupleValue FROM alertTuple WHERE id = @id ORDER BY tupleName", "id", id);
            Assert.Equal(2, tuples.Rows.Count);
            // StringDictionary keeps its keys in lower case.
            Assert.Equal("agentguid", tuples.Rows[0]["tupleName"]);
            // The tuples are ordered by name, so agentguid comes first and message second.
            Assert.Equal("72000000000000000000000001", tuples.Rows[0]["tupleValue"]);
            Assert.Equal(new string('x', 3000), tuples.Rows[1]["tupleValue"]);
        }

        [Fact]
        public void NothingIsSavedWhenShouldAlertIsFalseOrATupleFails()
        {
            Db.Execute("DELETE FROM alertAction WHERE alertType IN (7202, 7203)");

            // Save returns without throwing here, so with ShouldAlert false the failing parameters
            // are not read to their end and nothing is written.
            new TestAlert(7202, false, new FailingParameters()).Save();
            Assert.Throws<InvalidOperationException>(() => new TestAlert(7203, true, new FailingParameters()).Save());

            Assert.Equal(0, SavedAlerts(7202));
            Assert.Equal(0, SavedAlerts(7203));
        }

        [Fact]
        public void PostReturnsTheMessagingServicesAnswer()
        {
            SeedAlertsCapableVersion();
            // The trailing arguments are name-value pairs, two of them here. The reply counts 2
            // parameters, and ToString shows size as a param element.
            Alert alert = new Alert(52, "72000000000000000000000001", Provide, "backupName", "Nightly", "size", 42);

            AlertRequestResponse response = alert.Post();

            Assert.True(response.Success);
            // XmlResponseString holds the service's reply, which echoes registration 52 and the
            // parameter count. ToString also carries the response settings and the parameters.
            Assert.Equal("<response service=\"GeneralAlert\" handler=\"AgentHandler\" queue=\"Alerts\" alertRegistrationId=\"52\" parameters=\"2\" />",
                response.XmlResponseString);
            Assert.Contains("createAlarm=\"true\" createTicket=\"false\" runScriptId=\"88\" runScriptOnAgentGuid=\"\" emailToList=\"ops@example.com,desk@example.com\"", response.ToString());
            Assert.Contains("<param name=\"size\">42</param>", response.ToString());
        }

        [Fact]
        public void PostAnswersAlertsDisabledWhenTheHostSaysSoAndThrowsAFailureReply()
        {
            SeedAlertsCapableVersion();
            // Agent ...02 is disabled, so Post reports success with a message instead of sending
            // the alert.
            AlertUtil.SetAlertStatus("72000000000000000000000002", AlertStatus.Disabled);

            AlertRequestResponse disabled = new Alert(52, "72000000000000000000000002", Provide).Post();
            // For registration 0 the failure reply is thrown as an AlertRequestResponse itself,
            // with Success false and a message naming the id.
            AlertRequestResponse refused = Assert.Throws<AlertRequestResponse>(() => new Alert(0, Provide, "backupName", "Nightly").Post());

            Assert.True(disabled.Success);
            Assert.Equal("This agent has alerts disabled", disabled.XmlResponseString);
            Assert.False(refused.Success);
            Assert.Equal("Unknown alert registration 0", refused.Message);
        }

        /// <summary>
        /// Runs inside the second domain. Indexes 0 and 1 give each answer's status and text. The
        /// result goes back through SetData because a CrossAppDomainDelegate returns nothing.
        /// </summary>
        private static void PostWithoutHostServices()
        {
            AlertRequestResponse system = new Alert(52, Provide, "backupName", "Nightly").Post();
            AlertRequestResponse agent = new Alert(52, "72000000000000000000000001", Provide).Post();
            AppDomain.CurrentDomain.SetData("answers", system[0] + ": " + system[1] + " | " + agent[0] + ": " + agent[1]);
        }

        [Fact]
        public void PostWithoutTheHostTypesAnswersHelperUnavailableOrAlertsDisabled()
        {
            SeedAlertsCapableVersion();
            // The new domain reuses this domain's setup information. In it, the system alert is
            // expected to fail for lack of the helper class, and the agent alert to answer that
            // alerts are disabled.
            AppDomain domain = AppDomain.CreateDomain("withoutHostServices", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.DoCallBack(PostWithoutHostServices);
                Assert.Equal("FAILURE: You do not have the HermesWebServiceHelper class available | SUCCESS: This agent has alerts disabled",
                    domain.GetData("answers"));
            }
            finally
            {
                // Unloading in finally keeps a failed assertion from leaving the extra domain
                // loaded.
                AppDomain.Unload(domain);
            }
        }

        [Fact]
        public void SystemResponseDropsTheScriptWhenNotRun()
        {
            // A null agent GUID makes Load set RunScript false, and RunScriptId then reads 0
            // despite the 88 assigned in Load.
            Assert.Equal(0, Provide(52, null).RunScriptId);
        }
    }
}
