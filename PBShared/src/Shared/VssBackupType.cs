namespace Melretro.Pointbackup.Shared
{
    /// <summary>
    /// Kind of VSS backup: a full copy, or the changes since the last full backup.
    /// </summary>
    public enum VssBackupType
    {
        Full,
        Differential,

        /// <summary>
        /// A full copy that writers do not record as a backup (a VSS copy backup), so the next
        /// differential still follows the last full backup.
        /// </summary>
        UndetectableFull,

        /// <summary>
        /// Earlier names: the backup set helper maps both to the "_Full" metadata file, as the
        /// engine does for Full and UndetectableFull.
        /// </summary>
        VssFullBackup = Full,
        VssDifferentialEntireFarm = UndetectableFull
    }
}
