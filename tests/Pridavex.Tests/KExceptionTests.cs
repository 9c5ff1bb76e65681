/*
 * Checks the two message chains of KException. It also makes two Jobs.ashx requests through
 * PageHost.Current: one for the palette, and one that fails. The failing request shows a job error
 * as status 500 with the type name and the message chain at the end.
 */
using System;
using Pridavex.SB.ServerInclude;
using Xunit;

namespace Pridavex.Tests
{
    public class KExceptionTests
    {
        [Fact]
        public void MessageChainsKeepOnlyKExceptionsOrAll()
        {
            Exception chain = new KException("outer", new InvalidOperationException("middle", new KException("inner")));

            // Only KException messages are kept, each followed by "\n", so "middle" is skipped.
            // GetNestedMessages keeps every message.
            Assert.Equal("outer\ninner\n", KException.GetKusmMessages(chain));
            Assert.Equal("outer\nmiddle\ninner\n", KException.GetNestedMessages(chain));
            // A null exception gives an empty string.
            Assert.Equal(string.Empty, KException.GetKusmMessages(null));
        }

        [Fact]
        public void PaletteJobAnswersTheColoursInHexInTheirOrder()
        {
            // The colours are answered in hex with a leading #, separated by single spaces and
            // kept in their order.
            Assert.EndsWith("\npalette=#3366CC #FFCC00 #990000 #33FF33 #003399 #FF6633 #3399FF #990099 #999966 #999999 #339999 #CCCC99 #996699 #FF6600 #666600 #FF99CC #99CC99\n",
                PageHost.Current.Request("GET", "Jobs.ashx?job=palette", null));
        }

        [Fact]
        public void JobErrorGivesTheTypeNameThenTheMessageChain()
        {
            const string agent = "73000000000000001";
            Db.Execute("DELETE FROM userIpInfo WHERE agentGuid = @a", "a", agent);
            // "desk" is not an IP address, so the agentIp job fails for this agent.
            Db.Execute("INSERT INTO userIpInfo (agentGuid, ipAddress) VALUES (@a, 'desk')", "a", agent);

            string answer = PageHost.Current.Request("GET", "Jobs.ashx?job=agentIp&agentGuid=" + agent, null);

            Assert.StartsWith("500 ", answer);
            // The answer ends with the exception type name, a colon and the outer message, then
            // the inner message on its own line.
            Assert.EndsWith("\nGetAgentIPAddressFailed: GetAgentIPAddressFailed failed for AgentGUID = " + agent + ": InvalidAgentIPAddress IP address for AgentGuid " + agent + "; IP = desk\n"
                + "InvalidAgentIPAddress IP address for AgentGuid " + agent + "; IP = desk\n", answer);
        }
    }
}
