namespace Melretro.IO.Compression
{
    /// <summary>
    /// Compression level of an operation; used by the copier when its mode compresses.
    /// </summary>
    public enum CompressionLevel
    {
        None,
        Fastest,
        Optimal
    }
}
