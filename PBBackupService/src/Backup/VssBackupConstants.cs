namespace Melretro.Pointbackup.Service.Backup.VSS.Backup
{
    /// <summary>
    /// Names of the metadata files in a VSS backup set.
    /// </summary>
    internal static class VssBackupConstants
    {
        /// <summary>
        /// The metadata file name of sets written before the full and differential passes had
        /// files of their own. It is only read.
        /// </summary>
        internal const string VssMetadataFilenameFormatOld = "VssBackupMetadata.pb";

        /// <summary>
        /// The metadata file name of one pass, {0} being its suffix. The engine writes the same
        /// name.
        /// </summary>
        internal const string VssMetadataFilenameFormatFull = "VssBackupMetadata{0}.pb";

        internal const string VssMetadataFilenameSuffixFull = "_Full";

        internal const string VssMetadataFilenameSuffixDiff = "_Diff";
    }
}
