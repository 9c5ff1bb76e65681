namespace BudrLib.Alerts
{
    /// <summary>
    /// The alertType tuple of a backup alert, in the order of the alertBackup flags that gate them
    /// (backupFailed, offsiteFailed, offsiteSuspend, imageLocFreeSpaceBelow).
    /// </summary>
    public enum BackupAlertType
    {
        /// <summary>
        /// backup or verify failed
        /// </summary>
        BackupFailed,
        /// <summary>
        /// incremental or differential succeeded after a failure
        /// </summary>
        IncrementalDifferentialSuccessfulAfterFailure,
        /// <summary>
        /// incremental or differential succeeded with a full after it
        /// </summary>
        IncrementalDifferentialSuccessfulWithFullAfter,
        /// <summary>
        /// image destination low on free space
        /// </summary>
        ImageDestinationLowFreeSpace
    }
}
