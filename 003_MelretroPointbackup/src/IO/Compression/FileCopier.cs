using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading;
using Melretro.Pointbackup.Shared;

namespace Melretro.IO.Compression
{
    /// <summary>
    /// The copy engine: copies a source file, or byte ranges of it, into a backup file.
    /// <para>A backup file written by CopyFile is, in this order:</para>
    /// <list type="number">
    /// <item>the prefix the caller gives (for a VSS backup file, its VssFileHeader);</item>
    /// <item>one byte, the CompressorMode (0 Off, 1 GZip);</item>
    /// <item>one byte, the EncryptionType (0 None, 1 AES256);</item>
    /// <item>when encrypted: the 16-byte salt, then the 16-byte IV;</item>
    /// <item>the content: the source bytes (or the ranges' bytes, one after the other), GZip-compressed
    /// when the mode is GZip, then, when encrypted, AES-256-CBC with PKCS7 padding.</item>
    /// </list>
    /// <para>Key derivation: key = new Rfc2898DeriveBytes(keyText, salt, 10000).GetBytes(32), that is
    /// PBKDF2 with HMAC-SHA1 over the UTF-8 bytes of the key text the user gave (-encryptionkey),
    /// 10000 iterations. One salt is drawn per copier, so every file of an operation carries the
    /// same salt and its own random IV.</para>
    /// <para>With one thread each copy runs in the caller and returns once the backup file is
    /// closed (WaitForDestinationFileClose). With more, copies run in the background, at most that
    /// many at once, and Reset waits for them and reports the first failure.</para>
    /// </summary>
    public sealed class FileCopier
    {
        #region Constants

        private const int SaltLength = 16;
        private const int KeyDerivationIterations = 10000;

        #endregion

        #region Fields

        private readonly CompressorMode mode;
        private readonly CompressionLevel level;
        private readonly int threads;
        private readonly EncryptionType encryption;
        private readonly int bufferSize;
        private readonly byte[] salt;
        private readonly byte[] key;
        private readonly object sync = new object();
        private int copiesInProgress;
        private Exception firstFailure;
        private volatile bool stopping;

        #endregion

        #region Constructors

        public FileCopier(CompressorMode mode, CompressionLevel level, int threads, EncryptionType encryption, PrivateKey privateKey, int bufferSize)
        {
            if (bufferSize <= 0)
            {
                throw new ArgumentOutOfRangeException("bufferSize");
            }
            this.mode = mode;
            this.level = level;
            this.threads = Math.Max(1, threads);
            this.encryption = encryption;
            this.bufferSize = bufferSize;

            if (encryption != EncryptionType.None)
            {
                if (privateKey == null)
                {
                    throw new ArgumentNullException("privateKey", "Encryption needs a private key.");
                }
                salt = new byte[SaltLength];
                using (var random = RandomNumberGenerator.Create())
                {
                    random.GetBytes(salt);
                }
                using (var derivation = new Rfc2898DeriveBytes(privateKey.Key, salt, KeyDerivationIterations))
                {
                    key = derivation.GetBytes(32);
                }
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// True when every copy returns only after its backup file is closed, so the caller need
        /// not Reset between batches.
        /// </summary>
        public bool WaitForDestinationFileClose
        {
            get { return threads == 1; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Writes the backup file at destinationPath (replacing any): the prefix, then the source's
        /// content, or with ranges (offset, length) only those bytes in order. A failed or stopped
        /// copy removes the backup file it started.
        /// </summary>
        public void CopyFile(string sourcePath, string destinationPath, byte[] prefix, IEnumerable<KeyValuePair<long, long>> ranges)
        {
            lock (sync)
            {
                while (copiesInProgress >= threads)
                {
                    Monitor.Wait(sync);
                }
                copiesInProgress++;
            }

            if (WaitForDestinationFileClose)
            {
                try
                {
                    Copy(sourcePath, destinationPath, prefix, ranges);
                }
                finally
                {
                    EndCopy(null);
                }
                return;
            }

            ThreadPool.QueueUserWorkItem(state =>
            {
                Exception failure = null;
                try
                {
                    Copy(sourcePath, destinationPath, prefix, ranges);
                }
                catch (Exception error)
                {
                    failure = error;
                }
                EndCopy(failure);
            });
        }

        /// <summary>
        /// Waits until every background copy has closed its backup file, then throws the first
        /// failure among them (once) so the caller's batch fails.
        /// </summary>
        public void Reset()
        {
            Exception failure;
            lock (sync)
            {
                while (copiesInProgress > 0)
                {
                    Monitor.Wait(sync);
                }
                failure = firstFailure;
                firstFailure = null;
            }
            if (failure != null)
            {
                throw new IOException("A file copy failed: " + failure.Message, failure);
            }
        }

        /// <summary>
        /// Stops the copies in progress (their backup files are removed), waits for them to end
        /// and forgets their failures. Later copies run as usual.
        /// </summary>
        public void Stop()
        {
            lock (sync)
            {
                stopping = true;
                while (copiesInProgress > 0)
                {
                    Monitor.Wait(sync);
                }
                firstFailure = null;
                stopping = false;
            }
        }

        private void EndCopy(Exception failure)
        {
            lock (sync)
            {
                copiesInProgress--;
                if (failure != null && firstFailure == null && !stopping)
                {
                    firstFailure = failure;
                }
                Monitor.PulseAll(sync);
            }
        }

        private void Copy(string sourcePath, string destinationPath, byte[] prefix, IEnumerable<KeyValuePair<long, long>> ranges)
        {
            using (var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, bufferSize))
            {
                try
                {
                    using (var destination = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize))
                    using (var aes = Aes.Create())
                    {
                        destination.Write(prefix, 0, prefix.Length);
                        destination.WriteByte((byte)mode);
                        destination.WriteByte((byte)encryption);

                        Stream content = destination;
                        if (encryption != EncryptionType.None)
                        {
                            aes.Key = key;
                            aes.GenerateIV();
                            destination.Write(salt, 0, salt.Length);
                            destination.Write(aes.IV, 0, aes.IV.Length);
                            content = new CryptoStream(content, aes.CreateEncryptor(), CryptoStreamMode.Write);
                        }
                        if (mode == CompressorMode.GZip)
                        {
                            content = new GZipStream(content, level == CompressionLevel.None ? System.IO.Compression.CompressionLevel.NoCompression
                                                            : level == CompressionLevel.Fastest ? System.IO.Compression.CompressionLevel.Fastest
                                                            : System.IO.Compression.CompressionLevel.Optimal);
                        }

                        using (content)
                        {
                            var buffer = new byte[bufferSize];
                            foreach (var range in ranges ?? new[] { new KeyValuePair<long, long>(0, source.Length) })
                            {
                                source.Position = range.Key;
                                for (long remaining = range.Value; remaining > 0; )
                                {
                                    if (stopping)
                                    {
                                        throw new OperationCanceledException("The copy of " + sourcePath + " was stopped.");
                                    }
                                    int read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                                    if (read == 0)
                                    {
                                        throw new EndOfStreamException(string.Format("The range {0}:{1} lies beyond the end of {2}.", range.Key, range.Value, sourcePath));
                                    }
                                    content.Write(buffer, 0, read);
                                    remaining -= read;
                                }
                            }
                        }
                    }
                }
                catch
                {
                    File.Helpers.DeleteFile(destinationPath);
                    throw;
                }
            }
        }

        #endregion
    }
}
