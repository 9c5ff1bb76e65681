namespace Pridavex.SB.VSAInterop.AgentProcedure.Action
{
    /// <summary>
    /// Sets a variable to the agent's install directory path.
    /// </summary>
    public class DefineAgentInstallDirectoryPath : DefineVariableBase
    {
        public DefineAgentInstallDirectoryPath(string variableName)
            : base(VariableTypeEnum.AgentInstallDirectory, "", variableName)
        {
        }
    }
}
