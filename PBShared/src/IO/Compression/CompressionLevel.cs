namespace Melretro.IO.Compression
{
    /// <summary>
    /// Compression level of an operation, kept in its backup set's metadata.
    /// </summary>
    public enum CompressionLevel
    {
        None,
        Fastest,
        Optimal
    }
}
