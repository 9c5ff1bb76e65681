using System.Globalization;

namespace Pridavex.SB.VSAInterop.AgentProcedure.Action
{
    /// <summary>
    /// The account a command or file runs under on the agent.
    /// </summary>
    public enum RunAs
    {
        User = 0,
        System = 1
    }

    /// <summary>
    /// Runs a command in the agent's shell: the command in Param1, the RunAs value in Param2.
    /// </summary>
    public class ExecuteShellCommand : ScriptAction
    {
        public ExecuteShellCommand()
        {
        }

        public ExecuteShellCommand(string command, RunAs runAs)
        {
            Command = command;
            Param2 = ((int)runAs).ToString(CultureInfo.InvariantCulture);
        }

        public override ActionTypeEnum ActionType
        {
            get { return ActionTypeEnum.ExecuteShellCommand; }
        }

        public virtual string Command
        {
            get { return Param1; }
            set { Param1 = value; }
        }

        public override string ToString()
        {
            return string.Format(
                "Execute shell command '{0}'{1}",
                Command, ContinueOnFailureString);
        }
    }
}
