namespace Melretro.Pointbackup.Shared
{
    /// <summary>
    /// Kind of VSS backup: a full copy, or the changes since the last full backup.
    /// </summary>
    public enum VssBackupType
    {
        Full,
        Differential
    }
}
