namespace BudrLib
{
    /// <summary>
    /// The status of the last backup
    /// </summary>
    public enum BackupStatus
    {
        /// <summary>
        /// unknown or not valid
        /// </summary>
        Unknown = -1,
        /// <summary>
        /// succeeded
        /// </summary>
        Succeeded = 0,
        /// <summary>
        /// succeeded but incremental ran as full
        /// </summary>
        SucceededButIncrementalRanAsFull,
        /// <summary>
        /// failed
        /// </summary>
        Failed,
        /// <summary>
        /// cancelled by end user
        /// </summary>
        Cancelled,
        /// <summary>
        /// succeeded but differential ran as full
        /// </summary>
        SucceededButDifferentialRanAsFull
    }
}
