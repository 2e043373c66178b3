using System;
using System.Collections.Generic;

namespace Melretro.Pointbackup.Service.Backup.Partial
{
    /// <summary>
    /// The metadata file of a partial backup set: when its operation ran and the site collections
    /// it covers. It keeps the earlier release's file name, so that the earlier release's reader
    /// refuses a set in this format.
    /// </summary>
    [Serializable]
    public class PartialBackupSetMetadata
    {
        public const string FileName = "PartialBackupSetMetadata.dat";

        public PartialBackupSetMetadata(Guid backupSetGuid, DateTime startTime, DateTime endTime, List<Guid> sites)
        {
            BackupSetGuid = backupSetGuid;
            StartTime = startTime;
            EndTime = endTime;
            Sites = sites;
        }

        public Guid BackupSetGuid { get; private set; }
        public DateTime StartTime { get; private set; }
        public DateTime EndTime { get; private set; }
        public List<Guid> Sites { get; private set; }
    }
}
