using System;
using Pridavex.SB.VSAInterop.KServer;

namespace Pridavex.SB.VSAInterop.Agent
{
    /// <summary>
    /// The port agents check in on, the kserverParams value agentPort.
    /// </summary>
    public class AgentPort
    {
        public AgentPort()
        {
            m_port = Convert.ToInt32(Params.GetValue("agentPort", 5721));
        }

        public int Port
        {
            get { return m_port; }
        }

        private int m_port;
    }
}
