/*
 * Procedure step that removes a named proc file, keeping the name in Param1 through ProcName;
 * unlike the other steps shown, its description carries no continue-on-failure text.
 */
namespace Pridavex.SB.VSAInterop.AgentProcedure.Action
{
    public class RemoveProcFile : ScriptAction
    {
        public RemoveProcFile()
        {
        }

        public RemoveProcFile(string procName)
        {
            ProcName = procName;
        }

        public override ActionTypeEnum ActionType
        {
            get { return ActionTypeEnum.RemoveProcFile; }
        }

        public virtual string ProcName
        {
            get { return Param1; }
            set { Param1 = value; }
        }

        public override string ToString()
        {
            return string.Format(
                "Remove proc file {0}",
                ProcName);
        }
    }
}
