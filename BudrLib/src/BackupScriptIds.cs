namespace BudrLib
{
    /// <summary>
    /// IDs of scripts that KBU uses to kick off.  If the name of a script ever changes these IDs WILL be invalid.
    /// </summary>
    public enum BackupScriptIds
    {
        /// <summary>
        /// full volume backup
        /// </summary>
        FullVolumeBackup = 176,
        /// <summary>
        /// volume image backup
        /// </summary>
        BackupVolumeImage = 177,
        /// <summary>
        /// verify volume backup
        /// </summary>
        VerifyVolumeBackup = 190,
        /// <summary>
        /// synthetic full volume backup
        /// </summary>
        SyntheticFullVolumeBackup = 277,
        /// <summary>
        /// forced full volume backup
        /// </summary>
        ForceFullVolumeBackup = 275,
        /// <summary>
        /// full folder backup
        /// </summary>
        FullFolderBackup = 193,
        /// <summary>
        /// folder image backup
        /// </summary>
        BackupFolderImage = 194,
        /// <summary>
        /// verify folder backup
        /// </summary>
        VerifyFolderBackup = 191,
        /// <summary>
        /// synthetic full folder backup
        /// </summary>
        SyntheticFullFolderBackup = 278,
        /// <summary>
        /// forced full folder backup
        /// </summary>
        ForceFullFolderBackup = 276,
        /// <summary>
        /// backup done
        /// </summary>
        BackupDone = 178,
        /// <summary>
        /// verify done
        /// </summary>
        VerifyDone = 212,
        /// <summary>
        /// check the imaging command status
        /// </summary>
        CheckTrueImageCmdStatus = 267,
        /// <summary>
        /// offsite synthetic full backup done
        /// </summary>
        OffsiteSyntheticFullBackupDone = 280,
        /// <summary>
        /// offsite synthetic full backup
        /// </summary>
        OffsiteSyntheticFullBackup = 283
    }
}
