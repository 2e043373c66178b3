/*
 * Actions on the backup service, implicitly numbered zero to three in declared order.
 */
namespace Melretro.Pointbackup.Application.ManagementModels
{
    public enum BackupServiceAction
    {
        Install,
        Start,
        Stop,
        Upgrade
    }
}
