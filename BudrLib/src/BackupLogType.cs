namespace BudrLib
{
    /// <summary>
    /// Types of log entry that are possible
    /// </summary>
    public enum BackupLogType
    {
        /// <summary>
        /// unknown
        /// </summary>
        Unknown = -1,
        /// <summary>
        /// volume, full
        /// </summary>
        VolumeFullBackup = 0,
        /// <summary>
        /// volume, incremental
        /// </summary>
        VolumeIncrementalBackup = 2,
        /// <summary>
        /// volume, differential
        /// </summary>
        VolumeDifferentialBackup = 7,
        /// <summary>
        /// volume, verification
        /// </summary>
        VolumeVerification = 10,
        /// <summary>
        /// volume, skipped because machine offline
        /// </summary>
        VolumeSkippedBecauseMachineOffline = 12,
        /// <summary>
        /// volume partial ran as full
        /// </summary>
        VolumePartialRanAsFull = 15,
        /// <summary>
        /// volume cancelled
        /// </summary>
        VolumeCancelled = 17,
        /// <summary>
        /// volume synthetic full backup
        /// </summary>
        VolumeSyntheticFullBackup = 20,
        /// <summary>
        /// folder, full
        /// </summary>
        FolderFullBackup = 5,
        /// <summary>
        /// folder, incremental
        /// </summary>
        FolderIncrementalBackup = 8,
        /// <summary>
        /// folder, differential
        /// </summary>
        FolderDifferentialBackup = 9,
        /// <summary>
        /// folder, verification
        /// </summary>
        FolderVerification = 11,
        /// <summary>
        /// folder, skipped because machine offline
        /// </summary>
        FolderSkippedBecauseMachineOffline = 13,
        /// <summary>
        /// folder partial ran as full
        /// </summary>
        FolderPartialRanAsFull = 16,
        /// <summary>
        /// folder cancelled
        /// </summary>
        FolderCancelled = 18,
        /// <summary>
        /// folder synthetic full backup
        /// </summary>
        FolderSyntheticFullBackup = 21,
        /// <summary>
        /// informational
        /// </summary>
        Informational = 14
    }
}
