namespace Pridavex.SB.VSAInterop.Agent
{
    /// <summary>
    /// The operating system family of an agent.
    /// </summary>
    public enum OperatingSystemType
    {
        Unknown,
        Windows,
        MacOSX
    }
}
