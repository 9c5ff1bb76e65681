namespace BudrLib
{
    /// <summary>
    /// Different options for the synthetic full option feature
    /// </summary>
    public enum SyntheticFullOption
    {
        /// <summary>
        /// disabled
        /// </summary>
        Disabled = 0,
        /// <summary>
        /// enabled
        /// </summary>
        Enabled = 1,
        /// <summary>
        /// pending
        /// </summary>
        Pending = 2,
        /// <summary>
        /// next full should be synthetic - this must be set before the next "full backup" can happen.  We used to check and force it to happen for each volume - but the customer
        ///  may just not run one on this volume .. ever.. - we need to check at the beginning of every backup.  This means that a backup could have the time updated (or if it's a failed volume
        ///  a backup could run)
        /// 
        /// We can no longer use the number of tibs that are left to flag this option as there are new option types that make the behaviour of that non-determinate.
        /// </summary>
        NextFullShouldBeSynthetic
    }
}
