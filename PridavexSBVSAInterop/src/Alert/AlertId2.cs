namespace Pridavex.SB.VSAInterop.Alert
{
    /// <summary>
    /// Alert ids saved in alertAction.alertType.
    /// </summary>
    public enum AlertId2
    {
        BackupStatus,
        VerifyFailed
    }
}
