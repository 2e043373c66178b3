using System;
using Melretro.Pointbackup.Service.Backup.VSS.Backup;
using Melretro.Pointbackup.Shared.Service.Backup.VSS;

namespace Melretro.Pointbackup.Service.Backup.VSS
{
    /// <summary>
    /// The backup service's own configuration of a VSS backup operation: the operation a request
    /// starts on this server, or a dependent one that another server sent (then
    /// IsDependentOperation is true and the forwarded components are the RemoteDependencies).
    /// </summary>
    [Serializable]
    internal sealed class InternalVssBackupOperationConfig : VssOperationConfig
    {
        #region Properties

        /// <summary>
        /// Whether the farm's configuration objects are backed up with the components.
        /// </summary>
        public bool BackupFarmConfiguration { get; set; }

        /// <summary>
        /// The metadata of the full backup set a differential is taken against; null for a full
        /// backup.
        /// </summary>
        public VssBackupSetMetadata LastFullBackupSetMetadata { get; set; }

        #endregion Properties

        #region Constructors

        /// <summary>
        /// An operation for a backup request, taking the farm configuration choice from it.
        /// </summary>
        public InternalVssBackupOperationConfig(VssBackupRequestConfig requestConfig, string managementServiceName, int managementServiceTcpPort)
            : base(requestConfig, managementServiceName, managementServiceTcpPort)
        {
            BackupFarmConfiguration = requestConfig.BackupFarmConfiguration;
        }

        /// <summary>
        /// The dependent operation another server sent: its settings, forwarded components and
        /// operation id are kept, so the completion notice names the operation that server waits
        /// for.
        /// </summary>
        public InternalVssBackupOperationConfig(VssOperationConfig remoteConfig)
            : base(remoteConfig, remoteConfig.BackupType, remoteConfig.BackupServerName, remoteConfig.BackupSetDirectoryName,
                   remoteConfig.LastFullBackupSetId, remoteConfig.LastFullBackupSetRoot, remoteConfig.LastFullBackupSetDirectoryName)
        {
            OperationGuid = remoteConfig.OperationGuid;
            foreach (var dependency in remoteConfig.RemoteDependencies)
            {
                RemoteDependencies.Add(dependency);
            }
        }

        #endregion Constructors
    }
}
