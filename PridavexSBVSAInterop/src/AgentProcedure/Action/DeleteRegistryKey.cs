namespace Pridavex.SB.VSAInterop.AgentProcedure.Action
{
    /// <summary>
    /// Same layout as DeleteRegistryValue: the target path is stored in Param1.
    /// </summary>
    public class DeleteRegistryKey : ScriptAction
    {
        /// <summary>
        /// Default construct, used by ORMapping
        /// </summary>
        public DeleteRegistryKey()
        {
        }

        /// <summary>
        /// Constructor that takes all parameters for this action.
        /// </summary>
        /// <param name="targetPath">Target path string</param>
        public DeleteRegistryKey(string targetPath)
        {
            TargetPath = targetPath;
        }

        public override ActionTypeEnum ActionType
        {
            get
            {
                return ActionTypeEnum.DeleteRegistryKey;
            }
        }

        /// <summary>
        /// Alias over Param1, so the path is persisted as teFuncParam1.
        /// </summary>
        public virtual string TargetPath
        {
            get { return this.Param1; }
            set { this.Param1 = value; }
        }

        public override string ToString()
        {
            return string.Format(
                "Delete registry key '{0}' {1}",
                TargetPath, ContinueOnFailureString);
        }
    }
}
