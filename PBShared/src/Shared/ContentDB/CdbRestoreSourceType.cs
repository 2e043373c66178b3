namespace Melretro.Pointbackup.Shared.ContentDB
{
    /// <summary>
    /// Kind of file a content database is restored from.
    /// </summary>
    public enum CdbRestoreSourceType
    {
        /// <summary>
        /// A SQL Server backup file (.bak).
        /// </summary>
        BAK_FILE,

        /// <summary>
        /// A .bak file written by a SharePoint farm backup.
        /// </summary>
        SHAREPOINT_BACKUP,

        /// <summary>
        /// A database data file (.mdf) that is attached instead of restored.
        /// </summary>
        MDF_FILE
    }
}
