namespace Melretro.Pointbackup.Application.ManagementModels
{
    /// <summary>
    /// Values number from zero in declaration order, so each stage of progress has a higher value
    /// than the one before it. Code that compares these values depends on that order.
    /// RequireManagementServiceUpgrade comes after Connected, so it is not a further stage of
    /// connection.
    /// </summary>
    public enum FarmConnectionStatus
    {
        None,                           // No Management Server or SQL database server assigned to Farm.
        NotConnected,                   // Management server not connected.
        ManagementServiceConnected,     // Management server connected.
        RepositoryConnected,            // Successfuly connected to repository instance.
        BackupServiceRegistered,        // Backup service connected.
        ValidLicenseFound,              // Valid SPB license found.
        Connected,
        RequireManagementServiceUpgrade // Require Management Service Upgrade
    }
}
