/*
 * Exercises the agent lookups against a shared database. The constructor clears and reseeds rows
 * for one agent across the name, user, address, state and credential tables, plus a single site
 * row and a single server row. Each test then reads those rows back through AgentOnline,
 * AgentIPAddress, AgentData or the static DatabaseUtilities calls. Other is deleted but never
 * inserted, so it stands for an agent with no rows at all. Some tests change a seeded column
 * first, so they rely on xUnit building a fresh instance, and so running the constructor again,
 * before each test.
 */
using System;
using System.IO;
using Pridavex.SB.ServerInclude;
using Pridavex.SB.VSAInterop.Agent;
using Xunit;

namespace Pridavex.Tests
{
    public class AgentTests
    {
        /// <summary>
        /// Agent gets a full set of rows. Other is only cleared, so every lookup for it takes its
        /// not-found path.
        /// </summary>
        private const string Agent = "71000000000000001";
        private const string Other = "71000000000000002";

        public AgentTests()
        {
            // Both GUIDs are cleared in each table before anything is inserted, so rows left by
            // earlier runs, or by tests that changed them, cannot shift the expected values.
            foreach (string table in new[] { "machNameTab", "users", "userIpInfo", "agentState", "credential" })
            {
                Db.Execute("DELETE FROM " + table + " WHERE agentGuid IN (@agent, @other)", "agent", Agent, "other", Other);
            }
            // Both tables are emptied entirely, so the single 'SITE' row inserted next is the only
            // one any lookup can find.
            Db.Execute("DELETE FROM siteParams");
            Db.Execute("DELETE FROM serverInfo");
            Db.Execute("INSERT INTO siteParams (serverName, VSAVersion) VALUES ('SITE', 9050312)");
            // userProfiles is a relative path, and the profile-folder test expects the agent's
            // GUID to be appended to it.
            Db.Execute("INSERT INTO serverInfo (serverName, userProfiles, serverIp) VALUES ('SITE', @profiles, '127.0.0.1')",
                "profiles", Path.Combine("App_Data", "UserProfiles"));
            Db.Execute("INSERT INTO machNameTab (agentGuid, agentGuidStr, displayName) VALUES (@agent, @agent, 'desk.office')", "agent", Agent);
            // The AgentData test expects these values to read back as remote control on, KVNC on,
            // suspended, and this contact address.
            Db.Execute("INSERT INTO users (agentGuid, agentFlags, adminContact, remoteControl, suspendAgent) VALUES (@agent, 1, 'help@example.org', 5, 1)", "agent", Agent);
            // osType 'Me' is the value IsWindows9x reports true for. No gateway is stored, and the
            // two address calls handle that differently.
            Db.Execute("INSERT INTO userIpInfo (agentGuid, osType, ipAddress, macAddr) VALUES (@agent, 'Me', '10.1.2.3', '00-11-22-33-44-55')", "agent", Agent);
            // online 2 is read back as Idle.
            Db.Execute("INSERT INTO agentState (agentGuid, online) VALUES (@agent, 2)", "agent", Agent);
            Db.Execute("INSERT INTO credential (agentGuid, userName) VALUES (@agent, 'OFFICE\\backup')", "agent", Agent);
        }

        [Fact]
        public void ReadsTheFactsOfAnAgent()
        {
            Assert.Equal(AgentUsageStatus.Idle, new AgentOnline(Agent).UsageStatus);

            AgentIPAddress ip = new AgentIPAddress(Agent);
            Assert.Equal("10.1.2.3", ip.IPAddress);
            Assert.Equal("00-11-22-33-44-55", ip.MACAddress);
            Assert.Equal("0.0.0.0", ip.ConnectionGatewayIp);

            AgentData data = new AgentData(Agent);
            Assert.True(data.RemoteControlEnabled);
            Assert.True(data.UseKVNC);
            Assert.True(data.AgentSuspended);
            Assert.Equal("help@example.org", data.AdminContactEmail);
        }

        [Fact]
        public void ReadsTheFactsOfAnAgentThroughTheOlderUtilities()
        {
            Assert.Equal("desk.office", DatabaseUtilities.GetAgentDisplayName(Agent));
            // The credential user comes back exactly as stored, backslash included.
            Assert.Equal("OFFICE\\backup", DatabaseUtilities.GetCredentialUser(Agent, true));
            Assert.True(DatabaseUtilities.IsWindows9x(Agent));
            // The profile folder is serverInfo.userProfiles joined with the agent GUID.
            Assert.Equal(Path.Combine("App_Data", "UserProfiles", Agent), DatabaseUtilities.GetUserProfileFolderFromAgentGuid(Agent));

            string ipAddress, ipGateway;
            DatabaseUtilities.GetIPAndGatewayOfAgent(Agent, out ipAddress, out ipGateway);
            Assert.Equal("10.1.2.3", ipAddress);
            // Unlike AgentIPAddress, the older call puts the agent's own address in for a missing gateway.
            Assert.Equal("10.1.2.3", ipGateway);
        }

        [Theory]
        [InlineData(0, AgentUsageStatus.Offline, false)]
        [InlineData(2, AgentUsageStatus.Idle, true)]
        public void CountsOnlineAndIdleAgentsAsConnected(int online, AgentUsageStatus status, bool connected)
        {
            // Overwrites the seeded state so each InlineData row checks one stored value: 0 reads
            // Offline and not connected, and 2 reads Idle but still connected.
            Db.Execute("UPDATE agentState SET online = @online WHERE agentGuid = @agent", "online", online, "agent", Agent);

            AgentOnline state = new AgentOnline(Agent);

            Assert.Equal(status, state.UsageStatus);
            Assert.Equal(connected, state.Connected);
        }

        [Fact]
        public void TakesAnAgentWithoutStateAsOfflineAndTheServerItselfAsOnline()
        {
            // Other has no agentState row, which counts as not connected.
            Assert.False(new AgentOnline(Other).Connected);
            // 123456789 has no rows at all yet reports Online. The test name calls this the server
            // itself.
            Assert.Equal(AgentUsageStatus.Online, new AgentOnline("123456789").UsageStatus);
        }

        [Fact]
        public void GivesDefaultsForAnUnknownAgent()
        {
            // For an unknown agent the display name defaults to an empty string. With false as the
            // second argument it is instead a message naming the GUID.
            Assert.Equal("", DatabaseUtilities.GetAgentDisplayName(Other));
            Assert.Equal("Unknown Agent GUID: " + Other, DatabaseUtilities.GetAgentDisplayName(Other, false));
            Assert.Null(DatabaseUtilities.GetCredentialUser(Other, true));
            Assert.False(new AgentData(Other).RemoteControlEnabled);
        }

        [Fact]
        public void FailsForAnAgentWithoutAnAddressRow()
        {
            // AgentIPAddress throws when there is no address row, while the older call returns
            // normally and leaves the out address null.
            Assert.Throws<GetAgentIPAddressFailed>(() => new AgentIPAddress(Other));

            string ipAddress, ipGateway;
            DatabaseUtilities.GetIPAndGatewayOfAgent(Other, out ipAddress, out ipGateway);
            Assert.Null(ipAddress);
        }

        [Fact]
        public void FailsForAnAgentWhoseAddressIsNotAnIPAddress()
        {
            // An address that does not parse as an IP makes the constructor throw
            // GetAgentIPAddressFailed, with InvalidAgentIPAddress as its inner exception.
            Db.Execute("UPDATE userIpInfo SET ipAddress = 'desk' WHERE agentGuid = @agent", "agent", Agent);

            GetAgentIPAddressFailed failure = Assert.Throws<GetAgentIPAddressFailed>(() => new AgentIPAddress(Agent));

            Assert.IsType<InvalidAgentIPAddress>(failure.InnerException);
        }

        [Fact]
        public void TellsWindows9xFromOtherSystems()
        {
            // Any osType other than the seeded 'Me' reads as not Windows 9x.
            Db.Execute("UPDATE userIpInfo SET osType = 'XP' WHERE agentGuid = @agent", "agent", Agent);

            Assert.False(DatabaseUtilities.IsWindows9x(Agent));
        }

        [Fact]
        public void AllowsRemoteControlOnlyWithTheAgentFlagOrForTheServer()
        {
            // With agentFlags 6 remote control is off for Agent, while 123456789 has it on without
            // any users row.
            Db.Execute("UPDATE users SET agentFlags = 6 WHERE agentGuid = @agent", "agent", Agent);

            Assert.False(new AgentData(Agent).RemoteControlEnabled);
            Assert.True(new AgentData("123456789").RemoteControlEnabled);
        }
    }
}
