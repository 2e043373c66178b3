/*
 * Builds the operation-time settings for a VSS backup, either from a backup request or from an
 * existing operation, and adds the farm-configuration and content-database flags to the shared VSS
 * settings. The dependent-operation constructor rejects file-system storage whose backup set root
 * is not a UNC path, and every instance reports that it needs exclusive execution.
 */
using System;
using Melretro.Pointbackup.Shared.Service.Management;
using Melretro.Pointbackup.Shared.Helpers;
using Melretro.IO;

namespace Melretro.Pointbackup.Shared.Service.Backup.VSS
{
    /// <summary>
    /// Runtime backup operation config derived from a backup request config
    /// </summary>
    [Serializable]
    public sealed class VssBackupOperationConfig : VssOperationConfig
    {
        private bool backupFarmConfiguration;


        public bool BackupFarmConfiguration
        {
            get { return backupFarmConfiguration; }
            set { backupFarmConfiguration = value; }
        }

        public bool AutoIncludeContentDBs { get; set; }

        #region Constructors

        /// <summary>
        /// Copies the two backup-only flags from the request after the base constructor has taken
        /// the common VSS fields.
        /// </summary>
        public VssBackupOperationConfig(VssBackupRequestConfig requestConfig, string managementServiceName, int managementServiceTcpPort)
            : base(requestConfig, managementServiceName, managementServiceTcpPort)
        {
            backupFarmConfiguration = requestConfig.BackupFarmConfiguration;
            AutoIncludeContentDBs = requestConfig.AutoIncludeContentDBs;
        }

        /// <summary>
        /// The two flags are not set on this path and stay false.
        /// </summary>
        public VssBackupOperationConfig(OperationConfig operationConfig, VssBackupType vssBackupType, string backupServerName,
                                        string backupSetDirectoryName, Guid lastFullBackupSetId,
                                        string lastFullBackupSetRoot, string lastFullBackupSetDirectoryName)
            : base(operationConfig, vssBackupType, backupServerName, backupSetDirectoryName,
                   lastFullBackupSetId, lastFullBackupSetRoot, lastFullBackupSetDirectoryName)
        {
            // The check runs after the base constructor; storage types other than FileSystem skip
            // the UNC test.
            if (operationConfig.StorageOptions.StorageType == StorageDevice.FileSystem && !SharedHelper.PathIsUNC(operationConfig.RequestBackupSetRoot))
                throw new PBException(string.Format("The backup set root for this operation must be a UNC path; cannot use local path or mapped network drive {0}", operationConfig.RequestBackupSetRoot));
        }

        #endregion Constructors

        /// <summary>
        /// Returns true for every instance, whatever the backup type.
        /// </summary>
        public override bool NeedsExclusiveExecution
        {
            get
            {
                return true;
            }
        }
    }
}
