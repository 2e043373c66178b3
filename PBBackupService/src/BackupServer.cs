using System;
using Melretro.Pointbackup.Shared;
using Melretro.Pointbackup.Shared.Service;
using Melretro.Pointbackup.Shared.Service.Backup;
using Melretro.Pointbackup.Soa.Wcf;

namespace Melretro.Pointbackup.Service.Backup
{
    /// <summary>
    /// The backup service of this server: its settings, read once from the program's config file,
    /// its endpoint, and its channels to the backup services of the other servers.
    /// </summary>
    internal sealed class BackupServer
    {
        #region Fields

        private static readonly BackupServer instance = new BackupServer();
        private readonly WcfBroker broker = new WcfBroker();

        #endregion

        #region Constructors

        private BackupServer()
        {
            ServiceConfig = new BackupServiceConfig();
            ServiceConfig.ReadValues();
        }

        #endregion

        #region Properties

        internal static BackupServer Instance
        {
            get { return instance; }
        }

        internal BackupServiceConfig ServiceConfig { get; private set; }

        #endregion

        #region Methods

        /// <summary>
        /// Hosts IBackupService at BackupServiceConfig.BackupServiceEndpoint (every address of the
        /// machine) and returns the address. Where WCF refuses the unspecified address as a host name
        /// (Mono), the endpoint is given as localhost, which Mono's listener binds to every address.
        /// </summary>
        internal Uri Start()
        {
            var address = ServiceConfig.BackupServiceEndpoint;
            try
            {
                broker.RegisterService<BackupService, IBackupService>(address);
            }
            catch (ArgumentException error)
            {
                Logger.Instance.Debug(string.Format("The service cannot listen at {0}.", address), error);
                address = new UriBuilder(address) { Host = "localhost" }.Uri;
                broker.RegisterService<BackupService, IBackupService>(address);
            }
            return address;
        }

        /// <summary>
        /// Calls the backup service of serverName (on this farm's backup service port); failures to
        /// connect or call reach the caller.
        /// </summary>
        internal void CallBackupService(string serverName, Action<IBackupService> call)
        {
            var address = new Uri(Broker.GetBaseAddressForProvider(serverName, ServiceConfig.BackupServiceTcpPort));
            IBackupService service = broker.GetServiceInstance<IBackupService>(new[] { address });
            try
            {
                call(service);
            }
            finally
            {
                broker.CleanUpRemoteChannel(service);
            }
        }

        #endregion
    }
}
