namespace UpgradeObjects.Service
{
    /// <summary>
    /// Endpoint of an upgrade tool that its helper process calls back on once it is listening.
    /// </summary>
    public interface IController : IServiceBase
    {
        /// <summary>
        /// Tells the tool the port the helper's IBackupSetExport endpoint listens on.
        /// </summary>
        void AnnounceExportServicePort(int port);
    }
}
