using System.Globalization;

namespace Pridavex.SB.VSAInterop.AgentProcedure.Action
{
    /// <summary>
    /// Runs a DLL written to the agent: the DLL in Param1, the command line in Param2, and in
    /// Param3 the flags run as system (bit 0) and without waiting (bit 1), as ExecuteFile stores
    /// them.
    /// </summary>
    public class RunDLLCommand : ScriptAction
    {
        public RunDLLCommand()
        {
        }

        public RunDLLCommand(string dllName, string commandLine, bool runAsSystem, bool waitForCompletion)
        {
            DllName = dllName;
            CommandLine = commandLine;
            Param3 = ((runAsSystem ? 1 : 0) | (waitForCompletion ? 0 : 2)).ToString(CultureInfo.InvariantCulture);
        }

        public override ActionTypeEnum ActionType
        {
            get { return ActionTypeEnum.RunDLLCommand; }
        }

        public virtual string DllName
        {
            get { return Param1; }
            set { Param1 = value; }
        }

        public virtual string CommandLine
        {
            get { return Param2; }
            set { Param2 = value; }
        }

        public override string ToString()
        {
            return string.Format(
                "Run DLL '{0}' {1}{2}",
                DllName, CommandLine, ContinueOnFailureString);
        }
    }
}
