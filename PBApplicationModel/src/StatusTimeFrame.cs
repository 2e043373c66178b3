/*
 * Time periods for status views, ranging from fixed spans to a Custom choice.
 */
namespace Melretro.Pointbackup.Application.ManagementModels
{
    public enum StatusTimeFrame
    {
        Last7Days = 0,
        Last14Days = 1,
        Last30Days = 2,
        Yesterday = 3,
        Today = 4,
        Custom = 5
    }
}
