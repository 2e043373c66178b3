using System;
using Melretro.Pointbackup.Shared.Encryption;

namespace Melretro.Pointbackup.Shared
{
    /// <summary>
    /// The key text a user gives for an operation's encryption (-encryptionkey). The text is kept
    /// encrypted by EncryptionHelper, so a serialized operation configuration never holds it in
    /// plain.
    /// </summary>
    [Serializable]
    public class PrivateKey
    {
        #region Fields

        private readonly string encryptedKey;

        #endregion

        #region Constructors

        public PrivateKey(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException("The encryption key is empty.", "key");
            }
            encryptedKey = EncryptionHelper.QuickEncrypt(key);
        }

        #endregion

        #region Properties

        /// <summary>
        /// The key text as the user gave it.
        /// </summary>
        internal string Key
        {
            get { return EncryptionHelper.QuickDecrypt(encryptedKey); }
        }

        #endregion
    }
}
