/*
 * Launch stages in order, from Prelaunch at -1 to FinishedLaunch at 6, so a later stage always
 * compares greater than an earlier one.
 */
namespace Melretro.Pointbackup.Application.ManagementModels
{
    public enum ApplicationLaunchMilestone
    {
        Prelaunch = -1,
        ApplicationStarted = 0,
        LoadedUserPreferences = 1,
        ContactedManagementService = 2,
        VerifiedRepositoryConnection = 3,
        LoadedHomepageStatus = 4,
        LoadedResources = 5,
        FinishedLaunch = 6,
    }
}
