using System;

namespace Melretro.IO
{
    /// <summary>
    /// Storage on a disk of the backup server.
    /// </summary>
    [Serializable]
    public class DiskStorageOptions : StorageOptions
    {
        public override StorageDevice StorageType
        {
            get { return StorageDevice.LocalDisk; }
        }
    }
}
