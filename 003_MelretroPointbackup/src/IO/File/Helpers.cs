using System.IO;

namespace Melretro.IO.File
{
    /// <summary>
    /// File system helpers. Paths may be local or UNC, administrative shares included
    /// (\\SRV\D$\Data\x.mdf).
    /// </summary>
    public static class Helpers
    {
        /// <summary>
        /// True when the path names an existing file this process can see.
        /// </summary>
        public static bool FileExists(string path)
        {
            return System.IO.File.Exists(path);
        }

        /// <summary>
        /// Deletes the file, read-only or not. A file that does not exist is not an error.
        /// </summary>
        public static void DeleteFile(string path)
        {
            if (!System.IO.File.Exists(path))
            {
                return;
            }

            // A read-only file cannot be deleted until the attribute is cleared.
            FileAttributes attributes = System.IO.File.GetAttributes(path);
            if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
            {
                System.IO.File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
            }
            System.IO.File.Delete(path);
        }
    }
}
