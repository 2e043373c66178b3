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

        public static bool DirectoryExists(string path)
        {
            return Directory.Exists(path);
        }

        /// <summary>
        /// Creates the directory and any missing parent; an existing directory is not an error.
        /// </summary>
        public static void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }

        /// <summary>
        /// Deletes the directory, with recursive its files and subdirectories too. A link
        /// (symbolic link, junction, a snapshot exposed at a mount folder) is never followed: the
        /// link itself is removed and what it points at stays, whether the path itself or an entry
        /// below it is the link.
        /// </summary>
        public static void DeleteDirectory(string path, bool recursive)
        {
            bool isLink = (System.IO.File.GetAttributes(path) & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint;
            if (recursive && !isLink)
            {
                foreach (string file in Directory.GetFiles(path))
                {
                    DeleteFile(file);
                }
                foreach (string directory in Directory.GetDirectories(path))
                {
                    DeleteDirectory(directory, true);
                }
            }
            // Without recursion a link to a directory is removed as a link, the target untouched.
            Directory.Delete(path, false);
        }

        /// <summary>
        /// The volume name ("\\?\Volume{GUID}\") of the volume mounted at the mount point (a drive
        /// root or a mounted folder). Answered by the Windows stand-in (stubs/Vss).
        /// </summary>
        public static string GetVolumeNameForVolumeMountPoint(string mountPoint)
        {
            return WindowsStandIn.Volumes.GetVolumeNameForVolumeMountPoint(mountPoint);
        }
    }
}
