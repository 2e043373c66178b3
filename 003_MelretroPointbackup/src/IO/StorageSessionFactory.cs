namespace Melretro.IO
{
    /// <summary>
    /// Opens storage sessions.
    /// </summary>
    public static class StorageSessionFactory
    {
        /// <summary>
        /// Opens a session on the storage the options describe. A read-only session refuses to
        /// create, delete or write.
        /// </summary>
        public static StorageSession InitializeStorageSession(StorageOptions storageOptions, bool readOnly)
        {
            return new StorageSession(storageOptions, readOnly);
        }
    }
}
