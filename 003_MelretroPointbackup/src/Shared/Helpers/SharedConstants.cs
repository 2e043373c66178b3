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

        /// <summary>
        /// Writer id of the Windows IIS Config Writer (IIS 7 and later).
        /// </summary>
        public static readonly System.Guid WriterIdIISConfigWriter = new System.Guid("2a40fd15-dfca-4aa8-a654-1f8c654603f6");

        /// <summary>
        /// Writer id of the Windows IIS Metabase Writer.
        /// </summary>
        public static readonly System.Guid WriterIdIISMetabaseWriter = new System.Guid("59b1f0cf-90ef-465f-9609-6ca8b2938366");
    }
}
