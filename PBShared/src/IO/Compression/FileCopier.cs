using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Melretro.Pointbackup.Shared;

namespace Melretro.IO.Compression
{
    /// <summary>
    /// The copy engine: copies a source file, or byte ranges of it, into a backup file.
    /// <para>A backup file written by CopyFile is, in this order:</para>
    /// <list type="number">
    /// <item>the prefix the caller gives (for a VSS backup file, its VssFileHeader);</item>
    /// <item>one byte, the CompressorMode (0 Off);</item>
    /// <item>one byte, the EncryptionType (0 None, 1 AES256);</item>
    /// <item>when encrypted: the 16-byte salt, then the 16-byte IV;</item>
    /// <item>the content: the source bytes (or the ranges' bytes, one after the other), when
    /// encrypted AES-256-CBC with PKCS7 padding.</item>
    /// </list>
    /// <para>Key derivation: key = new Rfc2898DeriveBytes(keyText, salt, 10000).GetBytes(32), that is
    /// PBKDF2 with HMAC-SHA1 over the UTF-8 bytes of the key text the user gave (-encryptionkey),
    /// 10000 iterations. One salt is drawn per copier, so every file of an operation carries the
    /// same salt and its own random IV.</para>
    /// <para>Each copy runs in the caller and returns once the backup file is closed
    /// (WaitForDestinationFileClose).</para>
    /// </summary>
    public sealed class FileCopier
    {
        #region Constants

        private const int SaltLength = 16;
        private const int KeyDerivationIterations = 10000;

        #endregion

        #region Fields

        private readonly CompressorMode mode;
        private readonly EncryptionType encryption;
        private readonly int bufferSize;
        private readonly byte[] salt;
        private readonly byte[] key;

        #endregion

        #region Constructors

        public FileCopier(CompressorMode mode, CompressionLevel level, int threads, EncryptionType encryption, PrivateKey privateKey, int bufferSize)
        {
            if (bufferSize <= 0)
            {
                throw new ArgumentOutOfRangeException("bufferSize");
            }
            this.mode = mode;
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
        /// True: every copy returns only after its backup file is closed, so the caller need not
        /// Reset between batches.
        /// </summary>
        public bool WaitForDestinationFileClose
        {
            get { return true; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Copies run in the caller, so no copy is pending when the caller resets.
        /// </summary>
        public void Reset()
        {
        }

        /// <summary>
        /// Copies run in the caller, so no copy is in progress when the caller stops the copier.
        /// </summary>
        public void Stop()
        {
        }

        /// <summary>
        /// Writes the backup file at destinationPath (replacing any): the prefix, then the source's
        /// content, or with ranges (offset, length) only those bytes in order. A failed copy removes
        /// the backup file it started.
        /// </summary>
        public void CopyFile(string sourcePath, string destinationPath, byte[] prefix, IEnumerable<KeyValuePair<long, long>> ranges)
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

                        using (content)
                        {
                            var buffer = new byte[bufferSize];
                            foreach (var range in ranges ?? new[] { new KeyValuePair<long, long>(0, source.Length) })
                            {
                                source.Position = range.Key;
                                for (long remaining = range.Value; remaining > 0; )
                                {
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
