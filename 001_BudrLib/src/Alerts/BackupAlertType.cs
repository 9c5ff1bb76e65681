namespace BudrLib.Alerts
{
    /// <summary>
    /// The alertType tuple of a backup alert, in the order of the alertBackup flags that gate them
    /// (backupFailed, offsiteFailed, offsiteSuspend, imageLocFreeSpaceBelow).
    /// </summary>
    public enum BackupAlertType
    {
        BackupFailed,
        IncrementalDifferentialSuccessfulAfterFailure,
        IncrementalDifferentialSuccessfulWithFullAfter,
        ImageDestinationLowFreeSpace
    }
}
