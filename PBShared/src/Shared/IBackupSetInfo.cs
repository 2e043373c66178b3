using System;
using Melretro.IO;

namespace Melretro.Pointbackup.Shared
{
    /// <summary>
    /// Where a backup set is stored.
    /// </summary>
    public interface IBackupSetInfo
    {
        Guid BackupSetGuid { get; }

        string BackupSetRoot { get; }

        string BackupSetDirectoryName { get; }

        string BackupSetDirectory { get; }

        StorageOptions StorageOptions { get; }
    }
}
