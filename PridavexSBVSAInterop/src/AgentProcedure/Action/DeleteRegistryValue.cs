namespace Pridavex.SB.VSAInterop.AgentProcedure.Action
{
    /// <summary>
    /// Registry action whose single parameter, the target path, is stored in Param1.
    /// </summary>
    public class DeleteRegistryValue : ScriptAction
    {
        /// <summary>
        /// Default construct, used by ORMapping
        /// </summary>
        public DeleteRegistryValue()
        {
        }

        /// <summary>
        /// Constructor that takes all parameters for this action.
        /// </summary>
        /// <param name="targetPath">Target path string</param>
        public DeleteRegistryValue(string targetPath)
        {
            TargetPath = targetPath;
        }

        /// <summary>
        /// Fixed type; the getter-only override means the base setter is not available through this
        /// class.
        /// </summary>
        public override ActionTypeEnum ActionType
        {
            get
            {
                return ActionTypeEnum.DeleteRegistryValue;
            }
        }

        /// <summary>
        /// Alias over Param1, so ORMapping and InsertDB see the same value.
        /// </summary>
        public virtual string TargetPath
        {
            get { return this.Param1; }
            set { this.Param1 = value; }
        }


        public override string ToString()
        {
            return string.Format(
                "Delete registry value '{0}' {1}",
                TargetPath, ContinueOnFailureString);
        }
    }
}
