namespace Melretro.Pointbackup.Shared.Service.Management.Alerting
{
    /// <summary>
    /// What an alert is about.
    /// </summary>
    public enum AlertType
    {
        /// <summary>A VSS (full farm) backup or restore.</summary>
        VssOperation,

        /// <summary>A partial (granular) backup or restore.</summary>
        PartialOperation,

        /// <summary>The services themselves and their configuration.</summary>
        Service
    }
}
