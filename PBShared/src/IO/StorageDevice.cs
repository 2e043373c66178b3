namespace Melretro.IO
{
    /// <summary>
    /// Kind of storage a backup set is written to.
    /// </summary>
    public enum StorageDevice
    {
        LocalDisk,
        NAS,
        FileSystem,
        /// <summary>
        /// The name the readers of older backup sets use for a disk of the backup server; the same
        /// storage as LocalDisk.
        /// </summary>
        Local = LocalDisk
    }
}
