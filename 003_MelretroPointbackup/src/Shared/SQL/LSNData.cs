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
        private readonly decimal _FirstLsn;
        private readonly decimal _LastLsn;
        private readonly decimal _CheckpointLsn;

        #endregion

        #region Constructors

        public LSNData(decimal databaseBackupLsn, decimal firstLsn, decimal lastLsn, decimal checkpointLsn)
        {
            _DatabaseLsn = databaseBackupLsn;
            _FirstLsn = firstLsn;
            _LastLsn = lastLsn;
            _CheckpointLsn = checkpointLsn;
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

        public decimal FirstLsn
        {
            get { return _FirstLsn; }
        }

        public decimal LastLsn
        {
            get { return _LastLsn; }
        }

        public decimal CheckpointLsn
        {
            get { return _CheckpointLsn; }
        }

        #endregion
    }
}
