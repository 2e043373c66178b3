/*
 * Describes a request to mount a backup set, adding settable database and staging details to the
 * base request data.
 */
using System;
using Melretro.IO;

namespace Melretro.Pointbackup.Shared
{
    [Serializable]
    public sealed class MountBackupRequest : BackupSetRequest
    {
        #region Properties

        public string SqlConnectionString { get; set; }
        public string DbName { get; set; }
        public bool DetachMountedDatabase { get; set; }
        public string StagingPath { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Uses disk storage with an empty root and directory name, so reading BackupSetDirectory
        /// on this request throws PBException.
        /// </summary>
        public MountBackupRequest(Guid guid) : base (guid, new DiskStorageOptions(), String.Empty, String.Empty)
        {
        }

        #endregion
    }
}
