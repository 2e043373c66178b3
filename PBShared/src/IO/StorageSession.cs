using System;
using System.Collections.Generic;
using System.IO;
using Melretro.Pointbackup.Shared;

namespace Melretro.IO
{
    /// <summary>
    /// A session on the storage of backup sets. Local disks, NAS shares and file-system roots are
    /// all reached through the file system, so paths are full local or UNC paths; a path relative
    /// to a backup set is combined with its IBackupSetInfo.BackupSetDirectory.
    /// </summary>
    public class StorageSession : IDisposable
    {
        #region Fields

        private readonly StorageOptions storageOptions;

        #endregion

        #region Constructors

        internal StorageSession(StorageOptions storageOptions, bool readOnly)
        {
            if (storageOptions == null)
            {
                throw new ArgumentNullException("storageOptions");
            }
            this.storageOptions = storageOptions;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The storage device of the options the session was opened with.
        /// </summary>
        public StorageDevice StorageType
        {
            get { return storageOptions.StorageType; }
        }

        #endregion

        #region Methods

        public bool FileExists(string path)
        {
            return System.IO.File.Exists(path);
        }

        public bool DirectoryExists(string path)
        {
            return Directory.Exists(path);
        }

        /// <summary>
        /// Creates the directory and any missing parent; an existing directory is not an error.
        /// </summary>
        public void CreateDirectory(string path)
        {
            File.Helpers.CreateDirectory(path);
        }

        /// <summary>
        /// Deletes the directory. A link inside it (or the path itself being one) is removed
        /// without touching what it points at.
        /// </summary>
        public void DeleteDirectory(string path, bool recursive)
        {
            File.Helpers.DeleteDirectory(path, recursive);
        }

        /// <summary>
        /// Opens a file of the backup set for reading. The stream is seekable.
        /// </summary>
        public Stream ConstructReadStream(IBackupSetInfo backupSetInfo, string relativePath)
        {
            return ConstructReadStream(Path.Combine(backupSetInfo.BackupSetDirectory, relativePath));
        }

        /// <summary>
        /// Opens the file at the full path for reading. The stream is seekable.
        /// </summary>
        public Stream ConstructReadStream(string path)
        {
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        /// <summary>
        /// Opens a file of the backup set for writing; length is the size expected, which sizes
        /// the stream's buffer (up to 1 MB).
        /// </summary>
        public Stream ConstructWriteStream(IBackupSetInfo backupSetInfo, string relativePath, long length, bool append)
        {
            int bufferSize = (int)Math.Max(4096, Math.Min(length, 1048576));
            return OpenWrite(Path.Combine(backupSetInfo.BackupSetDirectory, relativePath), append, bufferSize);
        }

        /// <summary>
        /// Opens the file at the full path for writing: created or truncated, or with append,
        /// positioned at its end.
        /// </summary>
        public Stream ConstructWriteStream(string path, bool append)
        {
            return OpenWrite(path, append, 4096);
        }

        /// <summary>
        /// Opens a file of the backup set for writing.
        /// </summary>
        public Stream ConstructWriteStream(IBackupSetInfo backupSetInfo, string relativePath, bool append, bool writeThrough, int bufferSize)
        {
            return ConstructWriteStream(Path.Combine(backupSetInfo.BackupSetDirectory, relativePath), append);
        }

        /// <summary>
        /// The full paths of the files directly in the directory. A missing directory throws.
        /// </summary>
        internal IEnumerable<string> GetFiles(string directory)
        {
            return Directory.GetFiles(directory);
        }

        /// <summary>
        /// The session holds nothing open: each stream is the caller's to close.
        /// </summary>
        public void Dispose()
        {
        }

        private Stream OpenWrite(string path, bool append, int bufferSize)
        {
            return new FileStream(path, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read, bufferSize);
        }

        #endregion
    }
}
