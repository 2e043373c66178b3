using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Melretro.Pointbackup.Shared.Encryption;

namespace Melretro.Pointbackup.Shared.SQL
{
    /// <summary>
    /// Knows the server that the backup sets are read on and turns each header row into a
    /// SQLBackupSet. A row for a media family already seen in the same media set at the same
    /// position is the mirror of that family: its path becomes the first set's
    /// MirroredBackupPath and the row itself gives SQLBackupSet.DefaultValue.
    /// </summary>
    public class BackupSetBuilder
    {
        #region Fields

        private readonly string _SqlConnectionString;
        private readonly IList<string> _ContentDatabases;
        private readonly IDictionary<string, SQLBackupSet> _BuiltSets = new Dictionary<string, SQLBackupSet>(StringComparer.OrdinalIgnoreCase);

        #endregion

        #region Constructors

        /// <summary>
        /// For the msdb history of a farm's SQL Server instance, read with the Windows account of
        /// the process.
        /// </summary>
        /// <param name="sqlServerKey">The SQL Server instance name.</param>
        /// <param name="contentDatabases">The content databases whose backups are wanted.</param>
        public BackupSetBuilder(string sqlServerKey, IList<string> contentDatabases)
        {
            var builder = new SqlConnectionStringBuilder();
            builder.DataSource = sqlServerKey;
            builder.InitialCatalog = "msdb";
            builder.IntegratedSecurity = true;
            _SqlConnectionString = builder.ConnectionString;
            _ContentDatabases = contentDatabases;
        }

        /// <param name="encryptedConnectionString">Encrypted with EncryptionHelper.QuickEncrypt.</param>
        public BackupSetBuilder(string encryptedConnectionString)
        {
            _SqlConnectionString = EncryptionHelper.QuickDecrypt(encryptedConnectionString);
            _ContentDatabases = new List<string>();
        }

        #endregion

        #region Properties

        /// <summary>
        /// The connection string in clear text.
        /// </summary>
        public string SqlConnectionString
        {
            get { return _SqlConnectionString; }
        }

        public IList<string> ContentDatabases
        {
            get { return _ContentDatabases; }
        }

        #endregion

        #region Methods

        public SQLBackupSet CreateBackupSet(LSNData lsnData, MediaFamilyHeader mediaFamilyHeader, DateTime finishDate, string machineName, string databaseName, string backupName, string type, int position, decimal backupSizeBytes)
        {
            string familyKey = string.Format("{0}|{1}|{2}", mediaFamilyHeader.MediaSetId, mediaFamilyHeader.FamilySequenceNumber, position);

            SQLBackupSet firstSet;
            if (_BuiltSets.TryGetValue(familyKey, out firstSet))
            {
                // The same file listed twice is only dropped; another file is the mirror.
                if (firstSet.MirroredBackupPath == null && !string.Equals(firstSet.SourceFile, mediaFamilyHeader.FilePath, StringComparison.OrdinalIgnoreCase))
                {
                    firstSet.MirroredBackupPath = mediaFamilyHeader.FilePath;
                }
                return SQLBackupSet.DefaultValue;
            }

            var backupSet = new SQLBackupSet(lsnData, mediaFamilyHeader, finishDate, machineName, databaseName, backupName, type, position, backupSizeBytes);
            _BuiltSets[familyKey] = backupSet;
            return backupSet;
        }

        #endregion
    }
}
