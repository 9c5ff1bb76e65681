namespace BudrLib
{
    /// <summary>
    /// The backup type must be set before calling backup functions - you can use the one type of object for both volume and folder backups
    /// </summary>
    public enum BackupType
    {
        /// <summary>
        /// unknown
        /// </summary>
        Unknown = -1,
        /// <summary>
        /// volume
        /// </summary>
        Volume,
        /// <summary>
        /// folder
        /// </summary>
        Folder
    }
}
