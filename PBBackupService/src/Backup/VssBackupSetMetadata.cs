using System;
using System.Collections.Generic;
using System.Linq;
using Melretro.IO;
using Melretro.IO.Compression;
using Melretro.Pointbackup.Shared;
using Melretro.Pointbackup.Shared.Service.Backup.VSS;
using Melretro.Pointbackup.Shared.Service.Management;
using Melretro.Pointbackup.Shared.VSS;
using Melretro.Pointbackup.Shared.VSS.ApplicationService;
using VssBackupType = Melretro.Pointbackup.Shared.VssBackupType;

namespace Melretro.Pointbackup.Service.Backup.VSS.Backup
{
    /// <summary>
    /// What one backup pass wrote into a VSS backup set: the operation's settings and outcome, the
    /// components backed up, and the VSS documents. It is stored with BinaryFormatter as
    /// VssBackupMetadata_Full.pb or VssBackupMetadata_Diff.pb.
    /// </summary>
    [Serializable]
    public class VssBackupSetMetadata
    {
        #region Fields

        private readonly IList<VssComponent> vssComponents = new List<VssComponent>();
        private readonly IList<string> writerMetadataDocumentFilenames = new List<string>();
        private readonly IList<VssBackupSetMetadataDifferentialLsnInfo> differentialBaseLsnInfos = new List<VssBackupSetMetadataDifferentialLsnInfo>();

        #endregion Fields

        #region Constructors

        /// <summary>
        /// The backup server name starts as this machine's name.
        /// </summary>
        public VssBackupSetMetadata(Version serviceVersion, Guid backupSetGuid, Guid requestExecutionGuid, Guid operationGuid,
                                    string backupSetName, string backupSetDescription, CompressionLevel compressionLevel,
                                    EncryptionType encryptionType, VssBackupType backupType, int bytesPerSector, int fileCopierBufferSize,
                                    bool isDependentOperation, bool isAdhoc, string username, RequestSource requestSource)
        {
            BackupSetAssemblyVersion = serviceVersion;
            BackupSetGuid = backupSetGuid;
            RequestExecutionGuid = requestExecutionGuid;
            OperationGuid = operationGuid;
            BackupSetName = backupSetName;
            BackupSetDescription = backupSetDescription;
            CompressionLevel = compressionLevel;
            EncryptionType = encryptionType;
            BackupType = backupType;
            BytesPerSector = bytesPerSector;
            FileCopierBufferSize = fileCopierBufferSize;
            IsDependentOperation = isDependentOperation;
            IsAdhoc = isAdhoc;
            Username = username;
            RequestSource = requestSource;
            BackupServerName = Environment.MachineName;
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// The version of the service that wrote the set.
        /// </summary>
        public Version BackupSetAssemblyVersion { get; private set; }

        public Guid BackupSetGuid { get; private set; }

        public Guid RequestExecutionGuid { get; private set; }

        public Guid OperationGuid { get; private set; }

        public string BackupSetName { get; private set; }

        public string BackupSetDescription { get; private set; }

        public CompressionLevel CompressionLevel { get; private set; }

        public EncryptionType EncryptionType { get; private set; }

        /// <summary>
        /// The operation's backup type; a differential operation can also write a full pass.
        /// </summary>
        public VssBackupType BackupType { get; private set; }

        public int BytesPerSector { get; private set; }

        public int FileCopierBufferSize { get; private set; }

        public bool IsDependentOperation { get; private set; }

        public bool IsAdhoc { get; private set; }

        public string Username { get; private set; }

        public RequestSource RequestSource { get; private set; }

        public string BackupServerName { get; set; }

        public bool FullFarmRestoreEligible { get; set; }

        public bool SearchRestoreEligible { get; set; }

        /// <summary>
        /// Whether the set holds the farm configuration folder; set when the set is imported.
        /// </summary>
        public bool HasFullFarmConfig { get; set; }

        /// <summary>
        /// The components backed up; the children of a service application are kept inside it.
        /// </summary>
        public IList<VssComponent> VssComponents
        {
            get { return vssComponents; }
        }

        public string BackupComponentsDocumentFilename { get; set; }

        public IList<string> WriterMetadataDocumentFilenames
        {
            get { return writerMetadataDocumentFilenames; }
        }

        public OperationStatusCode OperationStatusCode { get; set; }

        public string ResultText { get; set; }

        public long TotalCompressedBytes { get; set; }

        public long TotalUncompressedBytes { get; set; }

        public DateTime OperationStartDate { get; set; }

        public DateTime OperationEndDate { get; set; }

        public Guid LastFullBackupSetGuid { get; set; }

        public IList<VssBackupSetMetadataDifferentialLsnInfo> DifferentialBaseLsnInfos
        {
            get { return differentialBaseLsnInfos; }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// The non-writer components, service applications included.
        /// </summary>
        public IList<VssNonWriterComponent> GetNonWriterVssComponents()
        {
            return vssComponents.OfType<VssNonWriterComponent>().ToList();
        }

        /// <summary>
        /// The top-level components of one writer.
        /// </summary>
        public IList<VssWriterComponent> GetVssComponentsForWriter(Guid writerId)
        {
            return vssComponents.OfType<VssWriterComponent>().Where(c => c.WriterId == writerId).ToList();
        }

        /// <summary>
        /// The components of one writer that are kept inside the service applications.
        /// </summary>
        public List<VssWriterComponent> GetVssComponentsForWriterFromServiceApp(Guid writerId)
        {
            return vssComponents.OfType<VssAppServiceNonWriterComponent>()
                                .SelectMany(app => app.DatabaseComponent.Concat(app.ChildComponents))
                                .Where(c => c.WriterId == writerId).ToList();
        }

        /// <summary>
        /// Builds the operation that wrote this set again, under a new operation id, for a set
        /// imported from the given root and folder.
        /// </summary>
        public OperationConfig RecreateOperation(Guid operationGuid, StorageOptions storageOptions, string backupSetRoot, string backupSetDirectoryName)
        {
            var requestConfig = new VssBackupRequestConfig(storageOptions, backupSetRoot)
                {
                    BackupType = BackupType,
                    LastFullBackupSetId = LastFullBackupSetGuid,
                    BackupFarmConfiguration = HasFullFarmConfig
                };
            foreach (var component in vssComponents)
            {
                requestConfig.Components.Add(component);
            }

            return new InternalVssBackupOperationConfig(requestConfig, null, 0)
                {
                    OperationGuid = operationGuid,
                    OperationBackupSetGuid = BackupSetGuid,
                    RequestExecutionGuid = RequestExecutionGuid,
                    BackupSetName = BackupSetName,
                    BackupSetDescription = BackupSetDescription,
                    CompressionLevel = CompressionLevel,
                    EncryptionType = EncryptionType,
                    BytesPerSector = BytesPerSector,
                    IsAdhoc = IsAdhoc,
                    Username = Username,
                    RequestSource = RequestSource,
                    BackupServerName = BackupServerName,
                    BackupSetDirectoryName = backupSetDirectoryName,
                    BackupSetAssemblyVersion = BackupSetAssemblyVersion,
                    StartDate = OperationStartDate,
                    EndDate = OperationEndDate,
                    CompressedBytes = TotalCompressedBytes,
                    TotalUncompressedBytes = TotalUncompressedBytes
                };
        }

        #endregion Methods
    }
}
