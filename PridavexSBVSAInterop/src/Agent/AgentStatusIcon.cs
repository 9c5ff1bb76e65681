using System;
using System.Collections.Generic;
using System.Data;

namespace Pridavex.SB.VSAInterop.Agent
{
	/// <summary>
	/// Names the status icon that a machine list shows for an agent.
	/// </summary>
	public class AgentStatusIcon
	{
		/// <summary>
		/// The icon of a machine-list row from its online column (199 when vAgentLabel has no
		/// status for the agent). Example: online 1 gives "/images/agentStatus/1.gif".
		/// </summary>
		public static string BuildIcon(DataRow row, Dictionary<string, object> requestCache)
		{
			return String.Format("/images/agentStatus/{0}.gif", Convert.ToInt32(row["online"]));
		}
	}
}
