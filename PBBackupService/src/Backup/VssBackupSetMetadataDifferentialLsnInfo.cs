using System;

namespace Melretro.Pointbackup.Service.Backup.VSS.Backup
{
    /// <summary>
    /// The differential base LSN of a database at the time of a full backup, by SQL instance.
    /// </summary>
    [Serializable]
    public class VssBackupSetMetadataDifferentialLsnInfo
    {
        public VssBackupSetMetadataDifferentialLsnInfo(string sqlServerInstance, string databaseName, decimal differentialBaseLsn)
        {
            SqlServerInstance = sqlServerInstance;
            DatabaseName = databaseName;
            DifferentialBaseLsn = differentialBaseLsn;
        }

        public string SqlServerInstance { get; private set; }

        public string DatabaseName { get; private set; }

        public decimal DifferentialBaseLsn { get; private set; }
    }
}
