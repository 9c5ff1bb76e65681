/*
 * Defines a Write File procedure step that maps its two settings onto the ScriptAction parameter
 * slots: the source from the server's managed files goes in Param1 and the agent-side target goes
 * in Param2.
 */
namespace Pridavex.SB.VSAInterop.AgentProcedure.Action
{
    /// <summary>
    /// Writes a file from the server's managed files (Param1) to a path on the agent (Param2).
    /// </summary>
    public class WriteFile : ScriptAction
    {
        public WriteFile()
        {
        }

        /// <summary>
        /// This constructor leaves Param3 unset.
        /// </summary>
        public WriteFile(string sourcePath, string target)
        {
            SourcePath = sourcePath;
            Target = target;
        }

        public override ActionTypeEnum ActionType
        {
            get { return ActionTypeEnum.WriteFile; }
        }

        public virtual string SourcePath
        {
            get { return Param1; }
            set { Param1 = value; }
        }

        public virtual string Target
        {
            get { return Param2; }
            set { Param2 = value; }
        }

        public override string ToString()
        {
            // Example: source a.exe with target C:\t\a.exe reads "Write kserver file 'a.exe' to
            // agent file C:\t\a.exe", followed by the continue-on-failure text.
            return string.Format(
                "Write kserver file '{0}' to agent file {1}{2}",
                SourcePath, Target, ContinueOnFailureString);
        }
    }
}
