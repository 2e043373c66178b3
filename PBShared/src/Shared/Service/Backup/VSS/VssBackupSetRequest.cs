using System;
using Melretro.IO;

namespace Melretro.Pointbackup.Shared.Service.Backup.VSS
{
    /// <summary>
    /// A request to read the VSS backup set in one folder of a backup set root.
    /// </summary>
    [Serializable]
    public class VssBackupSetRequest : BackupSetRequest
    {
        public VssBackupSetRequest(Guid backupSetGuid, StorageOptions storageOptions, string backupSetRoot, string backupSetDirectoryName)
            : base(backupSetGuid, storageOptions, backupSetRoot, backupSetDirectoryName)
        {
        }
    }
}
