using System.Collections.Generic;

namespace Melretro.IO
{
    /// <summary>
    /// Storage helpers that work through a session.
    /// </summary>
    public static class Helpers
    {
        /// <summary>
        /// The full paths of the files directly in the directory (subdirectories are not
        /// entered). A missing directory throws DirectoryNotFoundException.
        /// </summary>
        public static IEnumerable<string> GetFilesInDirectory(StorageSession storageSession, string directory)
        {
            return storageSession.GetFiles(directory);
        }
    }
}
