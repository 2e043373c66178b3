using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melretro.IO;
using Melretro.Pointbackup.Service.Backup.VSS.Cache;
using Melretro.Pointbackup.Service.Backup.VSS.Helpers;
using Melretro.Pointbackup.Shared;
using Melretro.Pointbackup.Shared.Service.Backup.VSS;
using Melretro.Pointbackup.Shared.VSS;

namespace Melretro.Pointbackup.Service.Backup.VSS.Backup
{
    /// <summary>
    /// Runs one VSS backup operation: one engine pass per backup type its components need (a Full
    /// pass for the components a differential escalated, then the Differential pass), each pass
    /// writing its own documents and metadata into the same backup set.
    /// </summary>
    internal sealed class VssBackupOperation
    {
        #region Fields

        private readonly InternalVssBackupOperationConfig config;
        private readonly IList<OperationMessage> operationMessages = new System.Collections.Generic.SynchronizedCollection<OperationMessage>();

        #endregion

        #region Constructors

        internal VssBackupOperation(InternalVssBackupOperationConfig config)
        {
            this.config = config;
        }

        #endregion

        #region Properties

        internal VssOperationConfig OperationConfig
        {
            get { return config; }
        }

        /// <summary>
        /// The warnings and notes of every pass (the farm configuration thread adds to them too).
        /// </summary>
        internal IList<OperationMessage> OperationMessages
        {
            get { return operationMessages; }
        }

        internal OperationStatusCode StatusCode { get; private set; }

        /// <summary>
        /// The operation's result text: the error that failed it, or its messages.
        /// </summary>
        internal string Output { get; private set; }

        #endregion

        #region Methods

        /// <summary>
        /// Builds the operation that backs up the named components of this server (as the cache
        /// knows them) into a new set under backupSetRoot. For a differential, each component is
        /// taken against the newest full set in backupSetRoot, or escalates to Full when there is
        /// none or that set lacks it.
        /// </summary>
        internal static VssBackupOperation CreateBackup(string backupSetRoot, IList<string> componentNames, bool differential, string encryptionKey)
        {
            if (componentNames.Count == 0)
            {
                throw new PBException("The components to back up must be named. (-components)");
            }

            var serviceConfig = BackupServer.Instance.ServiceConfig;
            var request = new VssBackupRequestConfig(new DiskStorageOptions(), backupSetRoot)
                              {
                                  BackupType = differential ? VssBackupType.Differential : VssBackupType.Full,
                                  BackupFarmConfiguration = serviceConfig.BackupFarmConfig
                              };
            var config = new InternalVssBackupOperationConfig(request, serviceConfig.ManagementService, serviceConfig.ManagementServiceTcpPort);
            config.OperationBackupSetGuid = Guid.NewGuid();
            config.BackupSetDirectoryName = config.OperationBackupSetGuid.ToString();
            config.RequestExecutionGuid = Guid.NewGuid();
            config.BackupServerName = Environment.MachineName;
            config.BackupSetAssemblyVersion = Constants.ServiceCurrentVersion;
            config.IsAdhoc = true;
            config.Username = Environment.UserName;
            config.RequestSource = RequestSource.CommandLine;
            if (!string.IsNullOrEmpty(encryptionKey))
            {
                config.EncryptionType = EncryptionType.AES256;
                config.PrivateKey = new PrivateKey(encryptionKey);
            }

            // Every component of this server is part of the operation; only the named ones are
            // selected, so the set knows which farm components it lacks.
            var components = VssCacheManager.Instance.GetVssComponents();
            foreach (var name in componentNames.Where(n => !components.Any(c => c.Name.Equals(n, StringComparison.CurrentCultureIgnoreCase))))
            {
                throw new PBException(string.Format("This server has no component '{0}'.", name));
            }

            if (differential)
            {
                FindLastFullBackupSet(config);
            }

            foreach (var component in components)
            {
                component.Selected = componentNames.Contains(component.Name, StringComparer.CurrentCultureIgnoreCase);
                if (component.Selected)
                {
                    component.LastFullBackupConfig = GetLastFullBackupConfig(config, component);
                }
                config.Components.Add(component);
            }

            return new VssBackupOperation(config);
        }

        /// <summary>
        /// Creates the folder of the backup set.
        /// </summary>
        internal void CreateBackupSetDirectory(StorageSession storageSession)
        {
            storageSession.CreateDirectory(config.BackupSetDirectory);
        }

        /// <summary>
        /// Runs the passes. A pass that fails ends the operation as Failed, with its metadata
        /// written; warnings make it Partial.
        /// </summary>
        internal void Run()
        {
            config.StartDate = DateTime.UtcNow;
            if (config.IsDependentOperation && config.BackupType == VssBackupType.Differential)
            {
                LoadDependentLastFullBackupSetMetadata();
            }

            foreach (var backupType in GetBackupPasses())
            {
                config.TotalUncompressedBytes = 0;
                var storedBytes = GetStoredBytes();
                using (var engine = new VssBackupEngine(this))
                {
                    engine.CurrentBackupType = backupType;
                    StatusCode = OperationStatusCode.Running;
                    Exception failure = null;
                    try
                    {
                        engine.Backup();
                    }
                    catch (Exception error)
                    {
                        Logger.Instance.Error(string.Format("The {0} pass of operation {1} failed.", backupType, config.OperationGuid), error);
                        failure = error;
                    }

                    StatusCode = failure != null ? OperationStatusCode.Failed
                               : operationMessages.Any(m => m.Level == OperationMessageLevel.Warning) ? OperationStatusCode.Partial
                               : OperationStatusCode.Successful;
                    Output = failure != null ? failure.Message : string.Join(Environment.NewLine, operationMessages.Select(m => m.Message));
                    config.EndDate = DateTime.UtcNow;
                    config.CompressedBytes = GetStoredBytes() - storedBytes;
                    engine.WriteVssBackupSetMetadata();
                    if (failure != null)
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// The pass types, Full first. A dependent operation makes one pass, of the type the
        /// requesting server's pass gave its components.
        /// </summary>
        private IEnumerable<VssBackupType> GetBackupPasses()
        {
            var backupTypes = config.IsDependentOperation
                                  ? config.RemoteDependencies.Where(d => d.LastFullBackupConfig != null).Select(d => d.LastFullBackupConfig.VssBackupTypeToDo).Take(1)
                                  : config.Components.Where(c => c.Selected && c.LastFullBackupConfig != null).Select(c => c.LastFullBackupConfig.VssBackupTypeToDo);
            return backupTypes.DefaultIfEmpty(config.BackupType).Distinct().OrderBy(t => t).ToList();
        }

        /// <summary>
        /// Bytes held in the backup set folder; a pass stores the difference.
        /// </summary>
        private long GetStoredBytes()
        {
            return Directory.Exists(config.BackupSetDirectory)
                       ? Directory.EnumerateFiles(config.BackupSetDirectory, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length)
                       : 0;
        }

        /// <summary>
        /// A request for each folder of the root named by a guid: a set's folder is named after its guid.
        /// </summary>
        internal static List<VssBackupSetRequest> GetBackupSetRequests(StorageOptions storageOptions, string backupSetRoot)
        {
            var requests = new List<VssBackupSetRequest>();
            foreach (var directory in Directory.GetDirectories(backupSetRoot))
            {
                Guid backupSetGuid;
                if (Guid.TryParse(Path.GetFileName(directory), out backupSetGuid))
                {
                    requests.Add(new VssBackupSetRequest(backupSetGuid, storageOptions, backupSetRoot, Path.GetFileName(directory)));
                }
            }
            return requests;
        }

        /// <summary>
        /// The newest full backup set in the operation's root (by the end of its operation) becomes
        /// the differential's base.
        /// </summary>
        private static void FindLastFullBackupSet(InternalVssBackupOperationConfig config)
        {
            var requests = GetBackupSetRequests(config.StorageOptions, config.RequestBackupSetRoot);
            var fullMetadataFilename = string.Format(VssBackupConstants.VssMetadataFilenameFormatFull, VssBackupConstants.VssMetadataFilenameSuffixFull);
            var lastFull = VssBackupSetHelper.GetVssBackupSets(requests).Where(s => s.BackupType == VssBackupType.Full)
                .Select(s => new { BackupSet = s, Metadata = VssBackupSetHelper.GetVssBackupSetMetadata(config.StorageOptions, s, fullMetadataFilename) })
                .OrderByDescending(s => s.Metadata.OperationEndDate).FirstOrDefault();
            if (lastFull != null)
            {
                config.LastFullBackupSetId = lastFull.Metadata.BackupSetGuid;
                config.LastFullBackupSetDateTime = lastFull.Metadata.OperationEndDate;
                config.LastFullBackupSetRoot = lastFull.BackupSet.BackupSetRoot;
                config.LastFullBackupSetDirectoryName = lastFull.BackupSet.BackupSetDirectoryName;
                config.LastFullBackupSetMetadata = lastFull.Metadata;
            }
        }

        /// <summary>
        /// Full for a full operation. For a differential: Differential against the component's
        /// backup stamp in the last full set, or Full with the reason when the set or the component
        /// is missing.
        /// </summary>
        private static FullBackupSet GetLastFullBackupConfig(InternalVssBackupOperationConfig config, VssComponent component)
        {
            if (config.BackupType == VssBackupType.Full)
            {
                return new FullBackupSet(VssBackupType.Full, null);
            }

            var lastFull = config.LastFullBackupSetMetadata;
            if (lastFull == null)
            {
                return new FullBackupSet(VssBackupType.Full, null)
                           {
                               BackupEscalationData = new BackupEscalationInfo(BackupEscalationReason.NoLastFullBackupSet,
                                   string.Format("There is no full backup set in {0}, so component {1} is backed up in full.", config.RequestBackupSetRoot, component.Name))
                           };
            }

            var writerComponent = component as VssWriterComponent;
            var lastFullComponent = writerComponent != null
                                        ? lastFull.GetVssComponentsForWriter(writerComponent.WriterId).FirstOrDefault(c => c.Name.Equals(component.Name))
                                        : (VssComponent)lastFull.GetNonWriterVssComponents().FirstOrDefault(c => c.Name.Equals(component.Name));
            if (lastFullComponent == null)
            {
                return new FullBackupSet(VssBackupType.Full, null)
                           {
                               BackupEscalationData = new BackupEscalationInfo(BackupEscalationReason.ComponentNotInLastFullBackupSet,
                                   string.Format("The last full backup set {0} lacks component {1}, so it is backed up in full.", lastFull.BackupSetGuid, component.Name))
                           };
            }

            var lastFullWriterComponent = lastFullComponent as VssWriterComponent;
            return new FullBackupSet(VssBackupType.Differential, lastFullWriterComponent != null ? lastFullWriterComponent.BackupStamp : null);
        }

        /// <summary>
        /// A dependent differential compares with this server's metadata in the last full set. When
        /// it cannot be read, every file of its non-writer components counts as changed.
        /// </summary>
        private void LoadDependentLastFullBackupSetMetadata()
        {
            try
            {
                using (var storageSession = StorageSessionFactory.InitializeStorageSession(config.StorageOptions, false))
                {
                    var lastFullSet = new VssBackupSetRequest(config.LastFullBackupSetId, config.StorageOptions, config.LastFullBackupSetRoot, config.LastFullBackupSetDirectoryName);
                    config.LastFullBackupSetMetadata = VssBackupSetHelper.GetVssBackupSetMetadata(storageSession, config.BackupServerName, lastFullSet, VssBackupType.Full);
                }
            }
            catch (Exception error)
            {
                Logger.Instance.Warn(string.Format("The last full backup set's metadata of server {0} could not be read.", config.BackupServerName), error);
            }
        }

        #endregion
    }
}
