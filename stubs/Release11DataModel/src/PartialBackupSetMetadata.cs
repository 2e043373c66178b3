// Stand-in for the earlier release's data model (outside code that cannot be had): the metadata
// of a partial backup set and the layout of the set's folder, as the upgrade helper reads them.

using System;
using System.Collections.Generic;

namespace Melretro.Pointbackup.Service.Backup.Partial
{
    /// <summary>
    /// Where a partial backup set keeps its parts, under &lt;root&gt;/&lt;set guid&gt;/.
    /// </summary>
    public static class PartialBackupSetLayout
    {
        /// <summary>The set's PartialBackupSetMetadata.</summary>
        public const string MetadataFileName = "PartialBackupSetMetadata.dat";

        /// <summary>One file per stored site (InternalPBSite) and web (InternalPBWeb), named by its id.</summary>
        public const string ObjectsFolderName = "Objects";

        /// <summary>The data blocks holding file contents, each named by its WriteBlock number.</summary>
        public const string DataFolderName = "Data";
    }

    /// <summary>
    /// How a partial backup operation ended.
    /// </summary>
    public enum PartialBackupOperationStatus
    {
        Successful = 0,
        Partial = 1,
        Failed = 2
    }

    /// <summary>
    /// The metadata file of a partial backup set.
    /// </summary>
    [Serializable]
    public class PartialBackupSetMetadata
    {
        public PartialBackupOperationStatus OperationStatus { get; set; }
        public PartialBackupOperationData OperationData { get; set; }
    }

    /// <summary>
    /// When the operation ran and the site collections it backed up.
    /// </summary>
    [Serializable]
    public class PartialBackupOperationData
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public List<Guid> Sites { get; set; } = new List<Guid>();
    }
}
