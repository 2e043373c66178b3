namespace Melretro.Pointbackup.Application.ManagementModels
{
    public enum ScheduleBackupType
    {
        /// <summary>
        /// Explicit values keep stored schedule types stable.
        /// </summary>
        FullOnly = 0,
        FullPlusDiffs = 1,

        /// <summary>
        /// Option is not supported in this release.
        /// </summary>
        CopyOnly = 2
    }
}
