namespace BudrLib
{
    /// <summary>
    /// Special error codes that can result from off-site replication
    /// </summary>
    public enum OffsiteReplicationErrors
    {
        /// <summary>
        /// it seems DFS cannot replicate a file that is locked (in use)
        /// </summary>
        LockedFile = -111
    }
}
