namespace BudrLib
{
    /// <summary>
    /// Condition for the post script to run
    /// </summary>
    public enum BackupPostScriptCondition
    {
        /// <summary>
        /// run regardless of success/failure
        /// </summary>
        SuccessOrFailure = -1,
        /// <summary>
        /// run only if backup failed
        /// </summary>
        Failure = 0,
        /// <summary>
        /// run only if backup succeeded
        /// </summary>
        Success = 1
    }
}
