/*
 * Carries the settings of one partial backup operation: the shared operation settings, built from
 * the request and the management service's name and port, plus the kind of partial backup to run.
 */
using System;
using Melretro.Pointbackup.Shared.Partial;
using Melretro.Pointbackup.Shared.Service.Management;

namespace Melretro.Pointbackup.Shared.Service.Backup.Partial
{
    /// <summary>
    /// Runtime operation config of a partial (granular) backup.
    /// </summary>
    [Serializable]
    public class PartialOperationConfig : OperationConfig
    {
        public PartialOperationConfig(RequestConfig requestConfig, PartialBackupType partialBackupType, string managementServiceName, int managementServiceTcpPort)
            : base(requestConfig, managementServiceName, managementServiceTcpPort)
        {
            PartialBackupType = partialBackupType;
        }

        /// <summary>
        /// This is set only by the constructor, so it stays fixed for the life of the config.
        /// </summary>
        public PartialBackupType PartialBackupType { get; private set; }
    }
}
