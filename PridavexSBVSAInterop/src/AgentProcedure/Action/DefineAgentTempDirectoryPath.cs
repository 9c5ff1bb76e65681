namespace Pridavex.SB.VSAInterop.AgentProcedure.Action
{
    /// <summary>
    /// Sets a variable to the agent's temp directory path.
    /// </summary>
    public class DefineAgentTempDirectoryPath : DefineVariableBase
    {
        public DefineAgentTempDirectoryPath(string variableName)
            : base(VariableTypeEnum.AgentTempDirectory, "", variableName)
        {
        }
    }
}
