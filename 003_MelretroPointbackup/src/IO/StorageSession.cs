using System;
using System.Collections.Generic;
using System.IO;
using Melretro.Pointbackup.Shared;

namespace Melretro.IO
{
    /// <summary>
    /// A session on the storage of backup sets. Local disks, NAS shares and file-system roots are
    /// all reached through the file system, so paths are full local or UNC paths; a path relative
    /// to a backup set is combined with its IBackupSetInfo.BackupSetDirectory. A read-only session
    /// refuses every call that changes the storage. A disposed session refuses every call.
    /// </summary>
    public class StorageSession : IDisposable
    {
        #region Fields

        private readonly StorageOptions storageOptions;
        private readonly bool readOnly;
        private bool disposed;

        #endregion

        #region Constructors

        internal StorageSession(StorageOptions storageOptions, bool readOnly)
        {
            if (storageOptions == null)
            {
                throw new ArgumentNullException("storageOptions");
            }
            this.storageOptions = storageOptions;
            this.readOnly = readOnly;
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
            CheckSession(false);
            return System.IO.File.Exists(path);
        }

        public bool DirectoryExists(string path)
        {
            CheckSession(false);
            return Directory.Exists(path);
        }

        /// <summary>
        /// Creates the directory and any missing parent; an existing directory is not an error.
        /// </summary>
        public void CreateDirectory(string path)
        {
            CheckSession(true);
            File.Helpers.CreateDirectory(path);
        }

        /// <summary>
        /// Deletes the directory. A link inside it (or the path itself being one) is removed
        /// without touching what it points at.
        /// </summary>
        public void DeleteDirectory(string path, bool recursive)
        {
            CheckSession(true);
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
            CheckSession(false);
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        /// <summary>
        /// Opens a file of the backup set for writing; length is the size expected, which sizes
        /// the stream's buffer (up to 1 MB).
        /// </summary>
        public Stream ConstructWriteStream(IBackupSetInfo backupSetInfo, string relativePath, long length, bool append)
        {
            int bufferSize = (int)Math.Max(4096, Math.Min(length, 1048576));
            return OpenWrite(Path.Combine(backupSetInfo.BackupSetDirectory, relativePath), append, FileOptions.None, bufferSize);
        }

        /// <summary>
        /// Opens the file at the full path for writing: created or truncated, or with append,
        /// positioned at its end.
        /// </summary>
        public Stream ConstructWriteStream(string path, bool append)
        {
            return OpenWrite(path, append, FileOptions.None, 4096);
        }

        /// <summary>
        /// Opens a file of the backup set for writing. With writeThrough every write goes to the
        /// device before the call returns.
        /// </summary>
        public Stream ConstructWriteStream(IBackupSetInfo backupSetInfo, string relativePath, bool append, bool writeThrough, int bufferSize)
        {
            return OpenWrite(Path.Combine(backupSetInfo.BackupSetDirectory, relativePath), append,
                             writeThrough ? FileOptions.WriteThrough : FileOptions.None, bufferSize);
        }

        /// <summary>
        /// The full paths of the files directly in the directory. A missing directory throws.
        /// </summary>
        internal IEnumerable<string> GetFiles(string directory)
        {
            CheckSession(false);
            return Directory.GetFiles(directory);
        }

        public void Dispose()
        {
            disposed = true;
        }

        private Stream OpenWrite(string path, bool append, FileOptions options, int bufferSize)
        {
            CheckSession(true);
            return new FileStream(path, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read, bufferSize, options);
        }

        private void CheckSession(bool writes)
        {
            if (disposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
            if (writes && readOnly)
            {
                throw new InvalidOperationException("The storage session is read-only.");
            }
        }

        #endregion
    }
}
