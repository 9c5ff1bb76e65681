namespace Pridavex.SB.VSAInterop.Agent
{
    /// <summary>
    /// The values of agentState.online.
    /// </summary>
    public enum AgentUsageStatus
    {
        Offline = 0,
        Online = 1,
        Idle = 2
    }
}
