using System.Globalization;

namespace Pridavex.SB.VSAInterop.AgentProcedure.Action
{
    /// <summary>
    /// Writes a DLL from the server (Param1) to the agent under a name (Param2); the save flag is
    /// stored as its ordinal in Param3.
    /// </summary>
    public class WriteDLL : ScriptAction
    {
        public enum SaveFlagType
        {
            SkipIfCurrent
        }

        public WriteDLL()
        {
        }

        public WriteDLL(string sourcePath, string dllName, SaveFlagType saveFlag)
        {
            SourcePath = sourcePath;
            DllName = dllName;
            Param3 = ((int)saveFlag).ToString(CultureInfo.InvariantCulture);
        }

        public override ActionTypeEnum ActionType
        {
            get { return ActionTypeEnum.WriteDLL; }
        }

        public virtual string SourcePath
        {
            get { return Param1; }
            set { Param1 = value; }
        }

        public virtual string DllName
        {
            get { return Param2; }
            set { Param2 = value; }
        }

        public override string ToString()
        {
            return string.Format(
                "Write DLL '{0}' as {1}{2}",
                SourcePath, DllName, ContinueOnFailureString);
        }
    }
}
