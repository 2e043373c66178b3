namespace Melretro.Pointbackup.Shared
{
    /// <summary>
    /// Encryption of the backup files of an operation.
    /// </summary>
    public enum EncryptionType
    {
        None,
        /// <summary>
        /// AES with a 256-bit key derived from the operation's PrivateKey.
        /// </summary>
        AES256
    }
}
