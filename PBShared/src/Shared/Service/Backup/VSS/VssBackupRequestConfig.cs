/*
 * Describes a VSS backup request: the shared VSS request settings plus two switches that callers
 * set after construction, both false until then.
 */
using System;
using Melretro.IO;

namespace Melretro.Pointbackup.Shared.Service.Backup.VSS
{
    /// <summary>
    /// A request for a VSS backup.
    /// </summary>
    [Serializable]
    public class VssBackupRequestConfig : VssRequestConfig
    {
        public VssBackupRequestConfig(StorageOptions storageOptions, string backupSetRoot)
            : base(storageOptions, backupSetRoot)
        {
        }

        public bool BackupFarmConfiguration { get; set; }

        public bool AutoIncludeContentDBs { get; set; }
    }
}
