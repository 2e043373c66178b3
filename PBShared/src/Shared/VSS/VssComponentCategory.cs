namespace Melretro.Pointbackup.Shared.VSS
{
    /// <summary>
    /// The group a component belongs to: the farm's servers (the default), a service
    /// application, or a third-party SQL database.
    /// </summary>
    public enum VssComponentCategory
    {
        Farm,
        ApplicationService,
        ThirdPartySql
    }
}
