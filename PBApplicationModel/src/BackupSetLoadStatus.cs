/*
 * Load states of a backup set, with Loaded as the zero default value.
 */
namespace Melretro.Pointbackup.Application.ManagementModels
{
    public enum BackupSetLoadStatus
    {
        Loaded = 0,
        NotLoaded = 1,
        NotFound = 2,
        NeedsUpgrade = 3
    }

}
