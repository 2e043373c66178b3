using System;
using Melretro.IO;

namespace Melretro.Pointbackup.Shared.Service.Management
{
    /// <summary>
    /// What a user asked for: the base of every backup request's settings.
    /// </summary>
    [Serializable]
    public abstract class RequestConfig
    {
        protected RequestConfig(StorageOptions storageOptions, string backupSetRoot)
        {
            StorageOptions = storageOptions;
            BackupSetRoot = backupSetRoot;
        }

        public StorageOptions StorageOptions { get; private set; }

        public string BackupSetRoot { get; private set; }
    }
}
