using System;
using Melretro.IO;

namespace Melretro.Pointbackup.Shared.Service.Management
{
    /// <summary>
    /// Settings of one operation that a backup service runs for a request.
    /// </summary>
    [Serializable]
    public abstract class OperationConfig
    {
        #region Properties

        public StorageOptions StorageOptions { get; private set; }

        public string RequestBackupSetRoot { get; private set; }

        public string ManagementServiceName { get; set; }

        public int ManagementServiceTcpPort { get; private set; }

        public string BackupServerName { get; protected set; }

        public string BackupSetDirectoryName { get; protected set; }

        /// <summary>
        /// Whether no other operation may run on the backup service at the same time.
        /// </summary>
        public virtual bool NeedsExclusiveExecution
        {
            get { return false; }
        }

        #endregion Properties

        #region Constructors

        protected OperationConfig(RequestConfig requestConfig, string managementServiceName, int managementServiceTcpPort)
        {
            StorageOptions = requestConfig.StorageOptions;
            RequestBackupSetRoot = requestConfig.BackupSetRoot;
            ManagementServiceName = managementServiceName;
            ManagementServiceTcpPort = managementServiceTcpPort;
        }

        protected OperationConfig(OperationConfig operationConfig)
        {
            StorageOptions = operationConfig.StorageOptions;
            RequestBackupSetRoot = operationConfig.RequestBackupSetRoot;
            ManagementServiceName = operationConfig.ManagementServiceName;
            ManagementServiceTcpPort = operationConfig.ManagementServiceTcpPort;
            BackupServerName = operationConfig.BackupServerName;
            BackupSetDirectoryName = operationConfig.BackupSetDirectoryName;
        }

        #endregion Constructors
    }
}
