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

        /// <summary>
        /// Writer id of the SQL Server VSS writer (SqlServerWriter).
        /// </summary>
        public static readonly System.Guid WriterIdSQLWriter = new System.Guid("a65faa63-5ea8-4ebc-9dbd-a0c4db26912a");

        /// <summary>
        /// Writer id of the SharePoint Services Writer.
        /// </summary>
        public static readonly System.Guid WriterIdSPVSSWriter = new System.Guid("da452614-4858-5e53-a512-38aab25c61ad");

        /// <summary>
        /// Writer id of the OSearch14 VSS Writer.
        /// </summary>
        public static readonly System.Guid WriterIdOSearch14Writer = new System.Guid("0ff1ce14-0201-0000-0000-000000000000");

        /// <summary>
        /// Writer id of the OSearch15 VSS Writer.
        /// </summary>
        public static readonly System.Guid WriterIdOSearch15Writer = new System.Guid("0ff1ce15-0201-0000-0000-000000000000");

        /// <summary>
        /// Writer id of the SPSearch4 VSS Writer.
        /// </summary>
        public static readonly System.Guid WriterIdSPSearch4Writer = new System.Guid("35500004-0201-0000-0000-000000000000");

        /// <summary>
        /// Writer id of the Windows Registry Writer.
        /// </summary>
        public static readonly System.Guid WriterIdRegistryWriter = new System.Guid("afbab4a2-367d-4d15-a586-71dbb18f8485");

        /// <summary>
        /// Provider id of the Microsoft Software Shadow Copy provider 1.0, the default system provider.
        /// </summary>
        public static readonly System.Guid DefaultSystemProvider = new System.Guid("b5946137-7b9f-4925-af80-51abd60b20d5");
    }
}
