using System;
using System.Collections.Generic;
using System.Linq;
using Melretro.IO;
using Melretro.IO.Compression;
using Melretro.Pointbackup.Service.Backup.VSS.Backup;
using Melretro.Pointbackup.Shared;
using Melretro.Pointbackup.Shared.Helpers;
using Melretro.Pointbackup.Shared.Service.Backup.VSS;
using Melretro.Pointbackup.Shared.VSS;
using Melretro.Pointbackup.Shared.VSS.ApplicationService;

namespace Melretro.Pointbackup.Service.Backup.VSS
{
    /// <summary>
    /// What a VSS engine works with during one pass of an operation: the operation and its
    /// configuration, a storage session on the backup set, the copier, the set's metadata, the
    /// components selected on this server and those sent to other servers.
    /// </summary>
    internal abstract class VssEngineBase : IDisposable
    {
        #region Fields

        private readonly VssBackupOperation operation;
        private readonly IList<VssComponent> localSelectedComponents = new List<VssComponent>();
        private readonly IDictionary<string, VssOperationConfig> remoteOperationConfigs = new Dictionary<string, VssOperationConfig>(StringComparer.CurrentCultureIgnoreCase);
        private readonly IDictionary<string, IList<VssComponent>> remoteOperationComponents = new Dictionary<string, IList<VssComponent>>(StringComparer.CurrentCultureIgnoreCase);

        #endregion

        #region Constructors

        /// <summary>
        /// Opens a storage session on the operation's storage.
        /// </summary>
        protected VssEngineBase(VssBackupOperation operation)
        {
            this.operation = operation;
            StorageSession = StorageSessionFactory.InitializeStorageSession(operation.OperationConfig.StorageOptions, false);
        }

        #endregion

        #region Properties

        protected VssBackupOperation Operation
        {
            get { return operation; }
        }

        protected VssOperationConfig OperationConfig
        {
            get { return operation.OperationConfig; }
        }

        /// <summary>
        /// The operation's messages; they outlast the pass.
        /// </summary>
        protected IList<OperationMessage> OperationMessages
        {
            get { return operation.OperationMessages; }
        }

        protected StorageSession StorageSession { get; private set; }

        protected FileCopier CopyEngine { get; private set; }

        protected VssBackupSetMetadata BackupSetMetadata { get; set; }

        protected IList<VssComponent> LocalSelectedComponents
        {
            get { return localSelectedComponents; }
        }

        protected IEnumerable<VssWriterComponent> LocalSelectedWriterComponents
        {
            get { return localSelectedComponents.OfType<VssWriterComponent>(); }
        }

        protected IEnumerable<VssNonWriterComponent> LocalSelectedNonWriterComponents
        {
            get { return localSelectedComponents.OfType<VssNonWriterComponent>(); }
        }

        /// <summary>
        /// The dependent operation for each other server, by server name.
        /// </summary>
        protected IDictionary<string, VssOperationConfig> RemoteOperationConfigs
        {
            get { return remoteOperationConfigs; }
        }

        /// <summary>
        /// The components each other server backs up for this operation, by server name.
        /// </summary>
        protected IDictionary<string, IList<VssComponent>> RemoteOperationComponents
        {
            get { return remoteOperationComponents; }
        }

        #endregion

        #region Methods

        protected void InitializeCopyEngine(CompressorMode mode, CompressionLevel level, int threads, EncryptionType encryption, PrivateKey privateKey, int bufferSize)
        {
            CopyEngine = new FileCopier(mode, level, threads, encryption, privateKey, bufferSize);
        }

        /// <summary>
        /// VSS is needed unless every selected component is a service application without
        /// database or child components (those are backed up by the farm alone).
        /// </summary>
        protected bool CheckIfVssOperationIsNeeded()
        {
            return OperationConfig.Components.Where(c => c.Selected).Any(c =>
            {
                var serviceApplication = c as VssAppServiceNonWriterComponent;
                return serviceApplication == null || serviceApplication.DatabaseComponent.Any() || serviceApplication.ChildComponents.Any();
            });
        }

        /// <summary>
        /// Hands each other server its dependent operation. A server that cannot take it is recorded
        /// as failed at once, so the wait for it ends with a warning.
        /// </summary>
        protected void SendRemoteOperationConfigs(InternalVssBackupOperationConfig operationConfig)
        {
            foreach (var remoteOperation in RemoteOperationConfigs)
            {
                try
                {
                    var serializedConfig = SharedHelper.Convert(remoteOperation.Value);
                    BackupServer.Instance.CallBackupService(remoteOperation.Key, service => service.StartDependentOperation(serializedConfig, Environment.MachineName));
                    Logger.Instance.Debug(string.Format("Operation {0} sent to server {1} for operation {2}.", remoteOperation.Value.OperationGuid, remoteOperation.Key, operationConfig.OperationGuid));
                }
                catch (Exception error)
                {
                    Logger.Instance.Error(string.Format("Operation {0} could not be sent to server {1}.", remoteOperation.Value.OperationGuid, remoteOperation.Key), error);
                    OperationManager.Instance.NotifyOperationComplete(remoteOperation.Value.OperationGuid, remoteOperation.Key, false);
                }
            }
        }

        /// <summary>
        /// Each component the farm failed to back up or restore becomes a warning.
        /// </summary>
        protected void ReportBackupRestoreErrors(ICollection<SPRequestError> errors)
        {
            foreach (var error in errors)
            {
                var message = string.Format("{0}: {1}", error.ComponentName, error.Message);
                Logger.Instance.Warn(message);
                OperationMessages.Add(new OperationMessage(OperationMessageCode.Default, message, OperationMessageLevel.Warning));
            }
        }

        public void Dispose()
        {
            StorageSession.Dispose();
        }

        #endregion
    }
}
