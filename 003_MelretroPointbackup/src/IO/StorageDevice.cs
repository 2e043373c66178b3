namespace Melretro.IO
{
    /// <summary>
    /// Kind of storage a backup set is written to.
    /// </summary>
    public enum StorageDevice
    {
        LocalDisk,
        NAS,
        FileSystem
    }
}
