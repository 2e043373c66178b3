namespace Melretro.Pointbackup.Shared.Helpers
{
    /// <summary>
    /// Constants shared by the services.
    /// </summary>
    public static class SharedConstants
    {
        /// <summary>
        /// Separates the entries of the "vssProvidersConfig" setting, e.g.
        /// "C:\=&lt;provider guid&gt;;D:\=&lt;provider guid&gt;".
        /// </summary>
        public const char ConfigProviderIdDelimiter = ';';

        /// <summary>
        /// Separates the volume from its VSS provider id within one "vssProvidersConfig" entry.
        /// </summary>
        public const char ConfigVolumeProviderDelimiter = '=';
    }
}
