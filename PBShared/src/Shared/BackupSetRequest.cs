using System;
using System.IO;
using Melretro.IO;

namespace Melretro.Pointbackup.Shared
{
    [Serializable]
    public abstract class BackupSetRequest : IBackupSetInfo
    {
        #region Fields

        private readonly Guid backupSetGuid;
        private readonly StorageOptions storageOptions;
        private readonly string backupSetRoot;
        private readonly string backupSetDirectoryName;

        #endregion

        #region Properties

        public Guid BackupSetGuid
        {
            get { return backupSetGuid; }
        }

        /// <summary>
        /// Gets the root directory that holds the backup set directory.
        /// </summary>
        public string BackupSetRoot
        {
            get { return backupSetRoot; }
        }

        /// <summary>
        /// Gets the directory name.
        /// </summary>
        public string BackupSetDirectoryName
        {
            get { return backupSetDirectoryName; }
        }

        /// <summary>
        /// Gets the backup set directory in which the backup data files will be stored.
        /// </summary>
        /// <exception cref="PBException">If the backupSetDirectoryName field is null.</exception>
        /// <exception cref="PBException">If we're using the disk storage device and the backup set backupSetRoot field is null.</exception>
        public string BackupSetDirectory
        {
            get
            {
                // The directory name is required for every storage type.
                if (string.IsNullOrEmpty(backupSetDirectoryName))
                {
                    throw new PBException("backupSetDirectoryName is null");
                }

                // A root is required only for NAS and local-disk storage. For other types, the
                // name is combined with whatever root was given.
                if (StorageDevice.NAS == StorageOptions.StorageType || StorageDevice.LocalDisk == StorageOptions.StorageType)
                {
                    if (string.IsNullOrEmpty(backupSetRoot))
                    {
                        throw new PBException("backupSetRoot is null");
                    }
                }
                // E.g. root "D:\Backups" and name "Set1" give "D:\Backups\Set1", and an empty or
                // null root gives just "Set1".
                return Path.Combine(backupSetRoot ?? string.Empty, backupSetDirectoryName);
            }
        }

        public StorageOptions StorageOptions
        {
            get { return storageOptions; }
        }

        #endregion

        #region Constructors

        protected BackupSetRequest(Guid backupSetGuid, StorageOptions storageOptions, string backupSetRoot, string backupSetDirectoryName)
        {
            this.backupSetGuid = backupSetGuid;
            this.backupSetRoot = backupSetRoot;
            this.backupSetDirectoryName = backupSetDirectoryName;
            // A null storageOptions falls back to disk storage, so StorageOptions is never null.
            this.storageOptions = storageOptions ?? new DiskStorageOptions();
        }

        #endregion
    }
}
