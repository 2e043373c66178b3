using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Melretro.Pointbackup.Shared.Encryption
{
    /// <summary>
    /// Reversible encryption of short strings such as connection strings and database names. The
    /// key is built into the product, so the console, the management service and the backup
    /// service can read what any of them wrote. Output is Base64 of a random IV followed by the
    /// AES-CBC cipher text of the UTF-8 input.
    /// </summary>
    public static class EncryptionHelper
    {
        #region Static Variables

        private const int _IvLength = 16;

        private static readonly byte[] _Key = new Rfc2898DeriveBytes(
            "Melretro.Pointbackup.Shared.Encryption",
            Encoding.UTF8.GetBytes("PBShared-QuickEncrypt"),
            1000).GetBytes(32);

        #endregion Static Variables

        #region Methods

        /// <summary>
        /// Encrypts the text. Null gives null.
        /// </summary>
        public static string QuickEncrypt(string plainText)
        {
            if (plainText == null)
            {
                return null;
            }

            using (var aes = Aes.Create())
            {
                aes.Key = _Key;
                aes.GenerateIV();
                using (var output = new MemoryStream())
                {
                    output.Write(aes.IV, 0, aes.IV.Length);
                    using (var encryptor = aes.CreateEncryptor())
                    using (var cryptoStream = new CryptoStream(output, encryptor, CryptoStreamMode.Write))
                    {
                        byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
                        cryptoStream.Write(plainBytes, 0, plainBytes.Length);
                        cryptoStream.FlushFinalBlock();
                        return System.Convert.ToBase64String(output.ToArray());
                    }
                }
            }
        }

        /// <summary>
        /// Reverses QuickEncrypt. Null gives null and an empty string gives an empty string, so
        /// callers may decrypt before they check for a missing value; any other text that
        /// QuickEncrypt did not produce throws.
        /// </summary>
        public static string QuickDecrypt(string encryptedText)
        {
            if (string.IsNullOrEmpty(encryptedText))
            {
                return encryptedText;
            }

            byte[] data = System.Convert.FromBase64String(encryptedText);
            if (data.Length <= _IvLength)
            {
                throw new CryptographicException("The text is not an encrypted value.");
            }

            using (var aes = Aes.Create())
            {
                aes.Key = _Key;
                byte[] iv = new byte[_IvLength];
                Array.Copy(data, iv, _IvLength);
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                {
                    byte[] plainBytes = decryptor.TransformFinalBlock(data, _IvLength, data.Length - _IvLength);
                    return Encoding.UTF8.GetString(plainBytes);
                }
            }
        }

        #endregion Methods
    }
}
