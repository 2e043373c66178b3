using System;
using System.IO;
using Melretro.IO;
using Melretro.IO.Compression;

namespace Melretro.Pointbackup.Shared.Service.Management
{
    /// <summary>
    /// Settings of one operation that a backup service runs for a request.
    /// </summary>
    [Serializable]
    public abstract class OperationConfig : IBackupSetInfo
    {
        #region Properties

        public StorageOptions StorageOptions { get; private set; }

        public string RequestBackupSetRoot { get; private set; }

        public string ManagementServiceName { get; set; }

        public int ManagementServiceTcpPort { get; private set; }

        public string BackupServerName { get; set; }

        public string BackupSetDirectoryName { get; set; }

        /// <summary>
        /// Whether no other operation may run on the backup service at the same time.
        /// </summary>
        public virtual bool NeedsExclusiveExecution
        {
            get { return false; }
        }

        /// <summary>
        /// The operation's own id; every operation config gets a new one.
        /// </summary>
        public Guid OperationGuid { get; set; }

        /// <summary>
        /// The id of the backup set that the operation writes.
        /// </summary>
        public Guid OperationBackupSetGuid { get; set; }

        public Guid RequestExecutionGuid { get; set; }

        public string BackupSetName { get; set; }

        public string BackupSetDescription { get; set; }

        public CompressionLevel CompressionLevel { get; set; }

        public EncryptionType EncryptionType { get; set; }

        public PrivateKey PrivateKey { get; set; }

        public int BytesPerSector { get; set; }

        public bool IsAdhoc { get; set; }

        public string Username { get; set; }

        public RequestSource RequestSource { get; set; }

        /// <summary>
        /// The service version that wrote the backup set; it decides the set's folder layout.
        /// </summary>
        public Version BackupSetAssemblyVersion { get; set; }

        public DateTime? StartDate { get; set; }

        public DateTime? EndDate { get; set; }

        public long CompressedBytes { get; set; }

        public long TotalUncompressedBytes { get; set; }

        /// <summary>
        /// The backup set's folder: the request's root joined with the directory name.
        /// </summary>
        public string BackupSetDirectory
        {
            get { return Path.Combine(RequestBackupSetRoot, BackupSetDirectoryName); }
        }

        Guid IBackupSetInfo.BackupSetGuid
        {
            get { return OperationBackupSetGuid; }
        }

        string IBackupSetInfo.BackupSetRoot
        {
            get { return RequestBackupSetRoot; }
        }

        #endregion Properties

        #region Constructors

        protected OperationConfig(RequestConfig requestConfig, string managementServiceName, int managementServiceTcpPort)
        {
            StorageOptions = requestConfig.StorageOptions;
            RequestBackupSetRoot = requestConfig.BackupSetRoot;
            ManagementServiceName = managementServiceName;
            ManagementServiceTcpPort = managementServiceTcpPort;
            OperationGuid = Guid.NewGuid();
        }

        /// <summary>
        /// Copies the settings of another operation, such as the one a dependent operation is
        /// made for, under a new operation id. Dates and byte counts start afresh.
        /// </summary>
        protected OperationConfig(OperationConfig operationConfig)
        {
            StorageOptions = operationConfig.StorageOptions;
            RequestBackupSetRoot = operationConfig.RequestBackupSetRoot;
            ManagementServiceName = operationConfig.ManagementServiceName;
            ManagementServiceTcpPort = operationConfig.ManagementServiceTcpPort;
            BackupServerName = operationConfig.BackupServerName;
            BackupSetDirectoryName = operationConfig.BackupSetDirectoryName;
            OperationGuid = Guid.NewGuid();
            OperationBackupSetGuid = operationConfig.OperationBackupSetGuid;
            RequestExecutionGuid = operationConfig.RequestExecutionGuid;
            BackupSetName = operationConfig.BackupSetName;
            BackupSetDescription = operationConfig.BackupSetDescription;
            CompressionLevel = operationConfig.CompressionLevel;
            EncryptionType = operationConfig.EncryptionType;
            PrivateKey = operationConfig.PrivateKey;
            BytesPerSector = operationConfig.BytesPerSector;
            IsAdhoc = operationConfig.IsAdhoc;
            Username = operationConfig.Username;
            RequestSource = operationConfig.RequestSource;
            BackupSetAssemblyVersion = operationConfig.BackupSetAssemblyVersion;
        }

        #endregion Constructors
    }
}
