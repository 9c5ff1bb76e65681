using System.Globalization;

namespace Pridavex.SB.VSAInterop.AgentProcedure.Action
{
    /// <summary>
    /// Writes a proc file (Mac) from the server (Param1) to the agent under a name (Param2); the
    /// save flag is stored as its ordinal in Param3.
    /// </summary>
    public class WriteProcFile : ScriptAction
    {
        public enum SaveFlagType
        {
            SkipIfCurrent
        }

        public WriteProcFile()
        {
        }

        public WriteProcFile(string sourcePath, string procName, SaveFlagType saveFlag)
        {
            SourcePath = sourcePath;
            ProcName = procName;
            Param3 = ((int)saveFlag).ToString(CultureInfo.InvariantCulture);
        }

        public override ActionTypeEnum ActionType
        {
            get { return ActionTypeEnum.WriteProcFile; }
        }

        public virtual string SourcePath
        {
            get { return Param1; }
            set { Param1 = value; }
        }

        public virtual string ProcName
        {
            get { return Param2; }
            set { Param2 = value; }
        }

        public override string ToString()
        {
            return string.Format(
                "Write proc file (Mac) '{0}' as {1}{2}",
                SourcePath, ProcName, ContinueOnFailureString);
        }
    }
}
