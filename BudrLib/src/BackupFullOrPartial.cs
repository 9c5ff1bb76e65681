namespace BudrLib
{
    /// <summary>
    /// Whether the backup was a full backup, a differential or an incremental.
    /// 
    /// It is possible for the dataset to not be returned.
    /// </summary>
    public enum BackupFullOrPartial
    {
        /// <summary>
        /// don't know or not valid backup
        /// </summary>
        Unknown = -1,
        /// <summary>
        /// full backup
        /// </summary>
        Full,
        /// <summary>
        /// incremental backup
        /// </summary>
        Incremental,        
        /// <summary>
        /// differential backup
        /// </summary>
        Differential,
        /// <summary>
        /// synthetic full backup
        /// </summary>
        SyntheticFull
    }
}
