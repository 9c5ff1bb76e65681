namespace BudrLib
{
    /// <summary>
    /// What the result of the last backup was
    /// </summary>
    public enum BackupLogResult
    {
        /// <summary>
        /// failure
        /// </summary>
        Failure = 0,
        /// <summary>
        /// success
        /// </summary>
        Success = 1,
        /// <summary>
        /// archive incomplete
        /// </summary>
        ArchiveIncomplete = 2,
        /// <summary>
        /// warning
        /// </summary>
        Warning = 3,
        /// <summary>
        /// informational
        /// </summary>
        Informational = 4
    }
}
