using System;

namespace Melretro.Pointbackup.Shared.SQL
{
    /// <summary>
    /// The log sequence numbers of one SQL Server backup set, as RESTORE HEADERONLY and the msdb
    /// history report them.
    /// </summary>
    [Serializable]
    public class LSNData
    {
        #region Fields

        private readonly decimal _DatabaseLsn;

        #endregion

        #region Constructors

        public LSNData(decimal databaseBackupLsn, decimal firstLsn, decimal lastLsn, decimal checkpointLsn)
        {
            _DatabaseLsn = databaseBackupLsn;
        }

        #endregion

        #region Properties

        /// <summary>
        /// database_backup_lsn: the checkpoint LSN of the full backup this set is based on.
        /// </summary>
        public decimal DatabaseLsn
        {
            get { return _DatabaseLsn; }
        }

        #endregion
    }
}
