namespace Melretro.Pointbackup.Application.ManagementModels
{
    /// <summary>
    /// FullFarm is zero and is therefore the default mode.
    /// </summary>
    public enum NavigationMode
    {
        FullFarm = 0,   // We see the complete farm
        Granular = 1,
        Configuration = 2  // We see the configuration 
    }
}
