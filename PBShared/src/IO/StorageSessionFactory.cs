namespace Melretro.IO
{
    /// <summary>
    /// Opens storage sessions.
    /// </summary>
    public static class StorageSessionFactory
    {
        /// <summary>
        /// Opens a session on the storage the options describe.
        /// </summary>
        public static StorageSession InitializeStorageSession(StorageOptions storageOptions, bool readOnly)
        {
            return new StorageSession(storageOptions, readOnly);
        }
    }
}
