/*
 * Identifies the preference pages, with All as the zero default value.
 */
namespace Melretro.Pointbackup.Application.ManagementModels
{
    public enum PreferencesPage
    {
        All = 0,
        BackupService = 1,
        MgmtService = 2,
        Console = 3
    }
}
