using System.Globalization;

namespace Pridavex.SB.VSAInterop.AgentProcedure.Action
{
    /// <summary>
    /// Whether the procedure waits for a started file to finish.
    /// </summary>
    public enum Continue
    {
        AfterCompletion = 0,
        WithoutWaiting = 1
    }

    /// <summary>
    /// Runs a file on the agent: the path in Param1, the arguments in Param2, and in Param3 the
    /// flags RunAs (bit 0) and Continue (bit 1), so System without waiting is "3".
    /// </summary>
    public class ExecuteFile : ScriptAction
    {
        public ExecuteFile()
        {
        }

        public ExecuteFile(string path, string arguments, RunAs runAs, Continue continueMode)
        {
            Path = path;
            Arguments = arguments;
            Param3 = ((int)runAs | ((int)continueMode << 1)).ToString(CultureInfo.InvariantCulture);
        }

        public override ActionTypeEnum ActionType
        {
            get { return ActionTypeEnum.ExecuteFile; }
        }

        public virtual string Path
        {
            get { return Param1; }
            set { Param1 = value; }
        }

        public virtual string Arguments
        {
            get { return Param2; }
            set { Param2 = value; }
        }

        public override string ToString()
        {
            return string.Format(
                "Execute file '{0}' {1}{2}",
                Path, Arguments, ContinueOnFailureString);
        }
    }
}
