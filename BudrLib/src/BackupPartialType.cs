namespace BudrLib
{
    /// <summary>
    /// The last partial backup that ran on the same system.  Useful when making a dormant partial if an app was upgraded or a new partition added.
    /// 
    /// It is possible for no value to be returned.  Use the IsValid property to check for this case.
    /// </summary>
    public enum BackupPartialType
    {
        /// <summary>
        /// don't know or not valid
        /// </summary>
        Unknown = -1,
        /// <summary>
        /// incremental
        /// </summary>
        Incremental,        
        /// <summary>
        /// last differential only
        /// </summary>
        LastDifferential,
        /// <summary>
        /// all differentials
        /// </summary>
        AllDifferentials
    }
}
