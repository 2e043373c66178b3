using System;

namespace Melretro.Pointbackup.Shared.SQL
{
    /// <summary>
    /// One SQL Server backup set (full "D", differential "I" or log "L") found in a .bak file or
    /// in the msdb history. BackupSetBuilder creates it.
    /// </summary>
    [Serializable]
    public class SQLBackupSet
    {
        #region Static Variables

        /// <summary>
        /// The instance BackupSetBuilder returns for a row that is not a backup set of its own;
        /// callers compare with it and leave it out.
        /// </summary>
        public static readonly SQLBackupSet DefaultValue = new SQLBackupSet(null, null, DateTime.MinValue, null, null, null, null, 0, 0);

        #endregion Static Variables

        #region Fields

        private readonly LSNData _LsnData;
        private readonly MediaFamilyHeader _MediaFamilyHeader;
        private readonly DateTime _FinishDate;
        private readonly string _MachineName;
        private readonly string _DatabaseName;
        private readonly string _BackupName;
        private readonly string _Type;
        private readonly int _Position;

        #endregion

        #region Constructors

        internal SQLBackupSet(LSNData lsnData, MediaFamilyHeader mediaFamilyHeader, DateTime finishDate, string machineName, string databaseName, string backupName, string type, int position, decimal backupSizeBytes)
        {
            _LsnData = lsnData;
            _MediaFamilyHeader = mediaFamilyHeader;
            _FinishDate = finishDate;
            _MachineName = machineName;
            _DatabaseName = databaseName;
            _BackupName = backupName;
            _Type = type;
            _Position = position;
            SourceFile = mediaFamilyHeader == null ? null : mediaFamilyHeader.FilePath;
            PasswordType = -1;
        }

        #endregion

        #region Properties

        public LSNData LsnData
        {
            get { return _LsnData; }
        }

        public MediaFamilyHeader MediaFamilyHeader
        {
            get { return _MediaFamilyHeader; }
        }

        public DateTime FinishDate
        {
            get { return _FinishDate; }
        }

        /// <summary>
        /// The server that wrote the backup.
        /// </summary>
        public string MachineName
        {
            get { return _MachineName; }
        }

        public string DatabaseName
        {
            get { return _DatabaseName; }
        }

        public string BackupName
        {
            get { return _BackupName; }
        }

        /// <summary>
        /// "D" full, "I" differential, "L" log.
        /// </summary>
        public string Type
        {
            get { return _Type; }
        }

        /// <summary>
        /// The set's position in its media.
        /// </summary>
        public int Position
        {
            get { return _Position; }
        }

        /// <summary>
        /// The file to restore from. It starts as the media family's file and is changed to the
        /// mirror when only the mirror can be reached.
        /// </summary>
        public string SourceFile { get; set; }

        /// <summary>
        /// The path of the same media family in a mirrored media set, or null without a mirror.
        /// </summary>
        public string MirroredBackupPath { get; internal set; }

        /// <summary>
        /// Bit 1: the backup set has a password; bit 2: the media set has one. -1 when unknown.
        /// </summary>
        public int PasswordType { get; set; }

        /// <summary>
        /// The connection string of the server whose history listed the set, encrypted.
        /// </summary>
        public string EncryptedSqlConnectionString { get; set; }

        public bool IsPasswordProtected { get; set; }

        public bool IsMediaPasswordProtected { get; set; }

        #endregion
    }
}
