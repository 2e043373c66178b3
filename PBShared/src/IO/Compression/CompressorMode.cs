namespace Melretro.IO.Compression
{
    /// <summary>
    /// How the copier compresses the content of a backup file.
    /// </summary>
    public enum CompressorMode
    {
        /// <summary>
        /// The bytes are stored as they are (encrypted when the operation encrypts).
        /// </summary>
        Off
    }
}
