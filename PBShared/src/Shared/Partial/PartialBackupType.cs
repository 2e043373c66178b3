namespace Melretro.Pointbackup.Shared.Partial
{
    /// <summary>
    /// Kind of partial backup: every selected object, or the objects changed since the last full
    /// partial backup.
    /// </summary>
    public enum PartialBackupType
    {
        Full,
        Differential
    }
}
