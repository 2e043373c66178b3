/*
 * Identifies the alert settings pages, with All as the zero default value.
 */
namespace Melretro.Pointbackup.Application.ManagementModels
{
    public enum AlertSettingsPage
    {
        All = 0,
        Generation = 1,
        Notification = 2,
        Grooming = 3
    }
}
