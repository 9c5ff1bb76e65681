/*
 * Builds an agent procedure that defines the agent temp directory and adds a WriteFile action
 * pairing the agent's audit ignore list with the same file name under that directory.
 */
using Pridavex.SB.VSAInterop.Agent;
using Pridavex.SB.ServerInclude;
using Pridavex.SB.VSAInterop.DB;
using Pridavex.SB.VSAInterop.AgentProcedure.Action;
using Pridavex.SB.VSAInterop.AgentProcedure;
using Pridavex.SB.VSAInterop.DBData;

namespace BudrLib.Scripts
{
    public class DistributeIgnoreListScript: Script
    {
        protected string m_ignoreListName;

        public DistributeIgnoreListScript(string agentGuid, bool offsiteServer, string scriptName)
        {
            Name = scriptName;
            // The bool picks the server or client file name; subclasses read it through
            // IgnoreListName.
            m_ignoreListName = offsiteServer ? "OffsiteServerIgnoreList.txt" : "OffsiteClientIgnoreList.txt";
            AddAction(new DefineAgentTempDirectoryPath("agentTempDir"));
            AddAction(new WriteFile("..\\..\\UserProfiles\\" + agentGuid + "\\Audit\\" + IgnoreListName, "#agentTempDir#\\" + IgnoreListName));
        }

        protected string IgnoreListName
        {
            get { return m_ignoreListName; }
        }
    }
}
