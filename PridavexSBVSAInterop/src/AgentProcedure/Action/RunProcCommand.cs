/*
 * Describes an agent-procedure step that runs a named proc with a command line. It maps the
 * procedure name, command line and run flag onto the three generic parameters of ScriptAction, so
 * the base class can store and print them.
 */
using System;
using System.Globalization;

namespace Pridavex.SB.VSAInterop.AgentProcedure.Action
{
    public class RunProcCommand : ScriptAction
    {
        /// <summary>
        /// Stored as its ordinal in Param3: RunOnce is "0", RunAsStartup is "1".
        /// </summary>
        public enum RunFlagType
        {
            RunOnce,
            RunAsStartup
        }

        public RunProcCommand()
        {
        }

        public RunProcCommand(
            string procName,
            string commandLine,
            RunFlagType runFlag)
        {
            // These assignments go through the virtual properties, so a subclass overriding
            // ProcName, CommandLine or RunFlag sees the constructor's values.
            ProcName = procName;
            CommandLine = commandLine;
            RunFlag = ((int)runFlag).ToString(CultureInfo.InvariantCulture);
        }

        public override ActionTypeEnum ActionType
        {
            get { return ActionTypeEnum.RunProcCommand; }
        }

        public virtual string ProcName
        {
            get { return Param1; }
            set { Param1 = value; }
        }

        public virtual string CommandLine
        {
            get { return Param2; }
            set { Param2 = value; }
        }

        /// <summary>
        /// This is raw text, and nothing checks it against RunFlagType when it is set directly.
        /// </summary>
        public virtual string RunFlag
        {
            get { return Param3; }
            set { Param3 = value; }
        }

        public override string ToString()
        {
            return string.Format(
                "Run Proc File (Mac) '{0}' {1}{2}",
                ProcName, CommandLine, ContinueOnFailureString);
        }
    }
}
