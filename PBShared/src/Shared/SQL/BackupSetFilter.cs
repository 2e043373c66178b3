using System;
using System.Collections.Generic;
using System.Linq;

namespace Melretro.Pointbackup.Shared.SQL
{
    /// <summary>
    /// Which backup sets of the msdb history are listed: full, differential and log backups to disk
    /// of the given content databases.
    /// </summary>
    [Serializable]
    public class BackupSetFilter
    {
        #region Methods

        /// <summary>
        /// The WHERE clause for SQLHelper's msdb query. With a list of content databases only
        /// their backups are listed (an empty list lists none); null lists every database.
        /// Values are written as escaped literals because the clause is returned as text.
        /// </summary>
        public string GetSqlRepresentation(IList<string> contentDatabases)
        {
            var conditions = new List<string>
            {
                "msdb.dbo.backupmediafamily.device_type = 2",
                "msdb.dbo.backupset.type IN ('D', 'I', 'L')"
            };

            if (contentDatabases != null)
            {
                conditions.Add(contentDatabases.Count == 0
                    ? "1 = 0"
                    : "msdb.dbo.backupset.database_name IN (" + string.Join(", ", contentDatabases.Select(SQLBackupPreferences.ToLiteral)) + ")");
            }
            return "WHERE " + string.Join(" AND ", conditions);
        }

        #endregion
    }
}
