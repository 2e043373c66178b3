/*
 * Turns SQL Server backups into SQLBackupSet objects and runs the related server-side checks and
 * cleanups. Backup sets come either from a server's msdb history or from .bak files read with
 * RESTORE HEADERONLY and LABELONLY. For .bak files, one open connection is shared by three steps
 * in a fixed order. First, every file is probed with each candidate password clause. Then each
 * file's media label is read. Finally, the headers are read again with the clause that worked. The
 * other members each open their own connection to check file access, role membership and server
 * properties, to drop or detach restored databases, or to parse client alias strings read from the
 * local registry.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using Melretro.Pointbackup.Shared.Helpers;
using Melretro.IO.File;
using Melretro.Pointbackup.Shared.ContentDB;
using Melretro.Pointbackup.Shared.Encryption;
using Microsoft.Win32;

namespace Melretro.Pointbackup.Shared.SQL
{
    /// <summary>
    /// Stateless helper: every member is static, and only the read-only query templates and marker
    /// strings below are shared.
    /// </summary>
    public static class SQLHelper
    {
        /// <summary>
        /// Each entry is a server key with a list of strings, passed together into a
        /// BackupSetBuilder. If one server fails, the error is logged as a warning and its sets are
        /// left out, so the other servers still contribute. An empty dictionary gives an empty
        /// list.
        /// </summary>
        public static List<SQLBackupSet> BuildBackupSetsFromSQLInstance(BackupSetFilter backupSetFilter, IDictionary<string, IList<string>> selectedSqlServers)
        {
            List<SQLBackupSet> returnValue = new List<SQLBackupSet>();

            foreach (KeyValuePair<string, IList<string>> selectedSqlServer in selectedSqlServers)
            {
                try
                {
                    var backupSetBuilder = new BackupSetBuilder(selectedSqlServer.Key, selectedSqlServer.Value);
                    // Uses the filter overload, which turns the filter into a WHERE clause through
                    // the builder's ContentDatabases before querying msdb.
                    List<SQLBackupSet> currentSQLBackupSets = BuildBackupSetsFromSQLInstance(backupSetFilter, backupSetBuilder);
                    returnValue.AddRange(currentSQLBackupSets);
                }
                catch (Exception ex)
                {
                    // The warning names the failing server through its key, so the loop goes on to
                    // the next entry.
                    string errMessage = string.Format(ErrorMessages._ErrorGettingSQLServers, selectedSqlServer.Key);
                    Logger.Instance.Warn(errMessage, ex);
                }
            }
            return returnValue;
        }

        public static List<SQLBackupSet> BuildBackupSetsFromSQLFiles(IList<string> bakFilesPath, string encryptedConnectionString, SQLBackupPreferences backupsetPreferences, bool onlyCheckPassword)
        {
            // The builder is created from the encrypted connection string; the private overload
            // then reads the builder's plain SqlConnectionString.
            var backupSetBuilder = new BackupSetBuilder(encryptedConnectionString);
            return BuildBackupSetsFromSQLFiles(bakFilesPath, backupSetBuilder, backupsetPreferences, onlyCheckPassword);
        }

        /// <summary>
        /// Every query for every file runs on the single connection opened here, in a fixed order.
        /// MapPasswordTypesByFile runs first and throws if any file cannot be read. The label read
        /// comes next, then one HEADERONLY per file that builds the sets.
        /// </summary>
        private static List<SQLBackupSet> BuildBackupSetsFromSQLFiles(IList<string> bakFilesPath, BackupSetBuilder backupSetBuilder, SQLBackupPreferences backupsetPreferences, bool onlyCheckPassword = false)
        {
            var returnValue = new List<SQLBackupSet>();
            using (var connection = new SqlConnection(backupSetBuilder.SqlConnectionString)) // is not encrypted!
            {
                connection.Open();
                // Yields bak path to {position to password type}. A value of 3, 2 or 1 is the
                // candidate that read the position, and 0 means it was read with no WITH clause.
                var passwordTypesByFile = MapPasswordTypesByFile(bakFilesPath, backupsetPreferences, connection);

                // In check-only mode the probing above has already thrown for any unreadable file,
                // so getting here means every file opened, and an empty list is returned.
                if (onlyCheckPassword)
                {
                    return returnValue;
                }

                // Collapses each file's per-position types into one flag value per file, keyed
                // case-insensitively to match the probing map.
                var aggregatedPasswordTypeByFile =
                    passwordTypesByFile.ToDictionary(
                        t => t.Key,
                        t =>
                        {
                            if (t.Value == null)
                            {
                                // A file without a position map gets -1. Because -1 has every bit
                                // set, any later mask such as & 2 gives a non-zero result.
                                return -1;
                            }

                            // Aggregate the media passwords, any null or -1 input value will invalidate the entire aggregation
                            var aggregatedPasswordType = 0;
                            // Example: positions {1 → 3, 2 → 1} give 0 | 3 | 1 = 3. One -1 entry
                            // makes the result -1, since -1 OR anything stays -1.
                            foreach (var passwordType in t.Value.Values)
                            {
                                //Position 0 (Media Password) = 2, Position N (Backup Password) = 1
                                aggregatedPasswordType |= passwordType;
                            }
                            return aggregatedPasswordType;
                        }, StringComparer.CurrentCultureIgnoreCase);

                // Must run before the header loop, because every backup set row needs its file's
                // MediaFamilyHeader.
                var mediaFamilyHeaders = RetrieveMediaFamilyData(bakFilesPath, aggregatedPasswordTypeByFile, connection, backupsetPreferences);

                foreach (var bakFilepath in bakFilesPath)
                {
                    // Each file starts again from the bare HEADERONLY template, so a WITH clause
                    // from the previous file is never carried over.
                    string sqlQuery = SqlHeaderQuery;

                    var aggregatedPasswordType = aggregatedPasswordTypeByFile[bakFilepath];

                    if (backupsetPreferences != null)
                    {
                        // The aggregated value picks which passwords go into the WITH clause. An
                        // empty result leaves the query without options.
                        var securityParam = backupsetPreferences.BuildBackupSetSecurityParams(aggregatedPasswordType);
                        if (!string.IsNullOrEmpty(securityParam))
                        {
                            sqlQuery += " WITH " + securityParam;
                        }
                    }

                    // The path is placed inside the single-quoted literal of the template, with
                    // its quotes doubled by EscapeSqlLiteral.
                    using (var command = new SqlCommand(string.Format(sqlQuery, EscapeSqlLiteral(bakFilepath)), connection))
                    {
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                var machineName = reader["MachineName"].ToString();
                                var backupName = reader["BackupName"].ToString();

                                // HEADERONLY reports this marker name for a set it cannot fully
                                // read, and the whole call is aborted rather than returning a
                                // partial list.
                                if (backupName == SQLBakVersionError)
                                {
                                    throw new Exception("The version of the SQL Bak File is not compatible with the SQL Server Target Version");
                                }

                                var dbName = reader["DatabaseName"].ToString();
                                var backupStartDate = (DateTime)reader["BackupStartDate"];
                                var backupFinishDate = (DateTime)reader["BackupFinishDate"];
                                // HEADERONLY returns BackupType as smallint.
                                var backupType = (short)reader["BackupType"];

                                var type = string.Empty;
                                // Maps the HEADERONLY numeric type to the single letters msdb uses
                                // in backupset.type, so sets from files and from history share one
                                // encoding.
                                switch (backupType)
                                {
                                    case 1: //Full BackupSet
                                        type = "D";
                                        break;
                                    case 2: //Transaction log backupset
                                        type = "L";
                                        break;
                                    case 5: //Differential backupset
                                        type = "I";
                                        break;
                                    default:
                                        // Here continue skips to the next reader row, so backup
                                        // types other than 1, 2 and 5 produce no backup set.
                                        continue;
                                }

                                var databaseBackupLSN = (decimal)reader["DatabaseBackupLSN"];
                                var firstLSN = (decimal)reader["FirstLSN"];
                                var lastLSN = (decimal)reader["LastLSN"];
                                var checkpointLSN = (decimal)reader["CheckpointLSN"];
                                // HEADERONLY returns BackupSize as numeric, like msdb's backup_size.
                                var backupSizeBytes = (decimal)reader["BackupSize"];
                                // Position is the set's 1-based index inside the file. It is also
                                // the key into the password map below; the short widens to int for
                                // that lookup.
                                var position = (short)reader["Position"];

                                var lsnData = new LSNData(databaseBackupLSN, firstLSN, lastLSN, checkpointLSN);

                                // Every set in one file shares the same media family header, read
                                // earlier by LABELONLY.
                                var mediaFamilyHeader = mediaFamilyHeaders[bakFilepath];

                                SQLBackupSet backupSet = backupSetBuilder.CreateBackupSet(lsnData, mediaFamilyHeader, backupFinishDate, machineName, dbName, backupName, type, position, backupSizeBytes);
                                // The password type stored on the set is the one for its own
                                // position, not the file-wide aggregate used for the query.
                                backupSet.PasswordType = passwordTypesByFile[bakFilepath] == null ? -1 : passwordTypesByFile[bakFilepath][position];

                                // Sets that the builder returns as SQLBackupSet.DefaultValue are
                                // dropped, so filtering rules inside the builder decide what
                                // reaches the caller.
                                if (backupSet != SQLBackupSet.DefaultValue)
                                {
                                    returnValue.Add(backupSet);
                                }
                            }
                        }
                    }
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Determine the password type of every backup set in the backup files, it is a dictionary containing the bakfile_name -> {position -> password type}
        /// </summary>
        /// <param name="backupFiles"></param>
        /// <param name="sqlConnection">Open connection to do the query</param>
        private static IDictionary<string, IDictionary<int, int>> MapPasswordTypesByFile(IList<string> backupFiles, SQLBackupPreferences backupsetSecurity, SqlConnection sqlConnection)
        {
            // Security options do not apply to all servers or databases and will vary depending on your version and edition of SQL Server. For earlier versions of SQL Server, you may not be able to specify security-related options and will have to manage your encryption and password options through manual methods.
            // So, instead of simply pass the Password and MediaPassword to the procedure, test the different combinations until we find a valid password for the current media
            IDictionary<string, IDictionary<int, int>> passwordTypeByBakFile = new Dictionary<string, IDictionary<int, int>>(StringComparer.CurrentCultureIgnoreCase);

            // The Dictionary<string, int> contains a parameter => has media => has backup set
            var validPasswordTypePerMedia = new Dictionary<string, int>();
            // Candidate WITH clauses, keyed by the text BuildBackupSetSecurityParams returns for 3
            // (both passwords), 2 (media) and 1 (backup set). The dictionary key is the clause
            // text, so candidates that yield the same text collapse into one entry.
            validPasswordTypePerMedia[backupsetSecurity.BuildBackupSetSecurityParams(3)] = 3;
            validPasswordTypePerMedia[backupsetSecurity.BuildBackupSetSecurityParams(2)] = 2;
            validPasswordTypePerMedia[backupsetSecurity.BuildBackupSetSecurityParams(1)] = 1;
            // The empty key stands for trying the header with no WITH clause at all, and it
            // records type 0.
            validPasswordTypePerMedia[string.Empty] = 0;

            // Every file that ends with a null map throws inside the loop, so this flag stays
            // false only when the file list is empty.
            bool anyFileReadable = false;
            foreach (var backupFile in backupFiles)
            {
                // A path already probed, compared without regard to case, is not probed again.
                if (passwordTypeByBakFile.ContainsKey(backupFile))
                {
                    continue;
                }

                // These hold the most specific failure seen for this file. They are thrown only if
                // no candidate produces a complete map.
                Exception backupSetReadException = null;
                Exception mediaSetReadException = null;

                var sqlQuery = string.Format(SqlHeaderQuery, EscapeSqlLiteral(backupFile));

                // Null marks the file as not yet readable. The check after the candidate loop
                // relies on this.
                passwordTypeByBakFile[backupFile] = null;
                // One map is shared by all candidates for this file, so a later candidate that
                // reads rows updates the positions an earlier one filled in.
                IDictionary<int, int> backupsPasswordTypeByPosition = new Dictionary<int, int>();

                // Every candidate is tried for each file, even after one has already produced a
                // complete map.
                foreach (var validPasswordTypeForMedia in validPasswordTypePerMedia)
                {
                    var sqlQueryForValidPasswordType = sqlQuery + (string.IsNullOrEmpty(validPasswordTypeForMedia.Key) ? string.Empty : " WITH " + validPasswordTypeForMedia.Key);

                    try
                    {
                        using (var command = new SqlCommand(sqlQueryForValidPasswordType, sqlConnection))
                        {
                            using (var reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    var backupName = reader["BackupName"].ToString();
                                    var position = (short)reader["Position"];

                                    // A backup set that is still password protected reports this
                                    // placeholder name. That position is therefore unresolved with
                                    // the current clause.
                                    if (PasswordProtectedDefaultName.Equals(backupName, StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        backupSetReadException = new PBException(string.Format(ErrorMessages._ErrorReadingBackupSetHeader, backupFile));
                                        // A -1 only marks a position that no earlier candidate
                                        // resolved; a position that is already known keeps its
                                        // value.
                                        if (!backupsPasswordTypeByPosition.ContainsKey(position))
                                        {
                                            // Unknown backupset password, only Media has password
                                            backupsPasswordTypeByPosition[position] = -1;
                                        }
                                    }
                                    else
                                    {
                                        backupsPasswordTypeByPosition[position] = validPasswordTypeForMedia.Value;
                                    }
                                }

                                // If any position is unresolved, the map is not published, and the
                                // foreach moves on to the next candidate clause.
                                if (backupsPasswordTypeByPosition.Any(k => k.Value == -1))
                                {
                                    continue;
                                }

                                // Stores the shared map instance itself. Later candidates that
                                // change the map also change what is returned for this file.
                                passwordTypeByBakFile[backupFile] = backupsPasswordTypeByPosition;
                                anyFileReadable = true;
                            }
                        }
                    }
                    catch (SqlException sqlEx) when (!IsMediaPasswordException(sqlEx) && !sqlEx.Message.Contains(SQLVersionErrorIdentifier))
                    {
                        // A SqlException that is neither a password failure nor a version mismatch
                        // is only logged, and the next candidate is tried.
                        Logger.Instance.Warn(string.Format("Error Trying to create command to restore {0}", sqlEx));
                    }
                    catch (Exception ex)
                    {
                        // Reached for password-failure and version-mismatch SqlExceptions, and for
                        // any non-SQL exception.
                        if (IsMediaPasswordException(ex))
                        {
                            mediaSetReadException = new PBException(string.Format(ErrorMessages._ErrorReadingBackupSetMediaInfo, backupFile));
                        }
                        else if (ex.Message.Contains(SQLVersionErrorIdentifier))
                        {
                            // A media family the target server cannot process cannot be fixed by
                            // another password. It stops the whole probe at once.
                            throw new Exception(ErrorMessages._ErrorHigherSQLVersion);
                        }
                        // else do not throw to the caller, we might find another valid parameter for security that works fine
                        // throw a wrapped exception when "all" possibilities fail
                    }
                }

                // After finishing the foreach, if we didn't find anyway to read the backupFile, 
                // Throw an Exception about an Unreadable media, or maybe reachable file. If we are not able to read the file.
                if (passwordTypeByBakFile[backupFile] == null)
                {
                    if (backupSetReadException != null)
                    {
                        // The backup-set error comes first because rows were read, so the media
                        // password worked and the set password did not.
                        throw backupSetReadException;
                    }
                    // Without a backup-set error, the media error is thrown, or a generic
                    // media-info error if every candidate failed without a password failure.
                    throw mediaSetReadException ?? new PBException(string.Format(ErrorMessages._ErrorReadingBackupSetMediaInfo, backupFile));
                }
            }

            // We should stop the process somewhere
            if (!anyFileReadable)
            {
                // With an empty file list, this throws instead of returning an empty map.
                throw new Exception("Error trying to open Bak File");
            }

            return passwordTypeByBakFile;
        }


        /// <summary>
        /// Recognises SQL Server's password-failure error by the start of its message text, so the
        /// check depends on the server's message language.
        /// </summary>
        private static bool IsMediaPasswordException(Exception ex)
        {
            // StartsWith here uses the current culture's string comparison.
            return ex.Message.StartsWith("Access is denied due to a password failure");
        }

        /// <summary>
        /// Read the MediaFamily data for all backupfiles, it is a dictionary containing the bakfile_name -> {MediaFamilyHeader}
        /// a BackupMedia can contains various "BackupMediaFamily"
        /// </summary>
        /// <param name="backupFiles"></param>
        /// <param name="sqlConnection">Open connection to do the query</param>
        private static IDictionary<string, MediaFamilyHeader> RetrieveMediaFamilyData(IList<string> backupFiles, IDictionary<string, int> aggregatedPasswordTypeByFile, SqlConnection sqlConnection, SQLBackupPreferences backupsetSecurity)
        {
            // Keys use the default comparer, so later lookups must use exactly the same path
            // strings as the input list.
            IDictionary<string, MediaFamilyHeader> bakFileMediaFamilyHeader = new Dictionary<string, MediaFamilyHeader>();
            
            foreach (var backupFile in backupFiles)
            {
                var sqlQuery = SqlLabelQuery;
                if (backupsetSecurity != null)
                {
                    // Media Password == Position Zero == Last position param in the options string
                    var securityParam = backupsetSecurity.BuildBackupSetSecurityParams(aggregatedPasswordTypeByFile[backupFile] & 2);
                    if (!string.IsNullOrEmpty(securityParam))
                    {
                        sqlQuery += " WITH " + securityParam;
                    }
                }
                using (var command = new SqlCommand(string.Format(sqlQuery, EscapeSqlLiteral(backupFile)), sqlConnection))
                {
                    using (var reader = command.ExecuteReader())
                    {
                        // Only the first LABELONLY row is used. A file that returns no row gets no
                        // entry in the result.
                        if (reader.Read())
                        {
                            var mediaSetId = reader["MediaSetId"].ToString();
                            var familyCount = (int)reader["FamilyCount"];
                            var familySequenceNumber = (int)reader["FamilySequenceNumber"];

                            // The file path itself is stored as the family's device name, which
                            // matches physical_device_name in the msdb-based path.
                            bakFileMediaFamilyHeader[backupFile] = new MediaFamilyHeader(mediaSetId, familyCount, familySequenceNumber, backupFile);
                        }
                    }
                }
            }
            return bakFileMediaFamilyHeader;
        }

        /// <summary>
        /// Queries the backup's own server again for the newest msdb set that fits the filter
        /// below. If nothing matches, the input is returned unchanged.
        /// </summary>
        public static SQLBackupSet RebuildSqlBackupSet(SQLBackupSet backupSet)
        {
            var backupSetBuilder = new BackupSetBuilder(backupSet.EncryptedSqlConnectionString);

            // The finish date is written in an ISO-style format with the invariant culture, so
            // CONVERT(datetime) reads it the same whatever the client's locale.
            var backupSetQueryFilter = string.Format(RebuildBackupSetFilter,
                                    new object[]
                                        {
                                            backupSet.FinishDate.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture),
                                            EscapeSqlLiteral(backupSet.DatabaseName),
                                            backupSet.LsnData.DatabaseLsn,
                                            backupSet.Type
                                        });

            // The filter keeps disk-device rows for the same database, finished no later than the
            // given set, whose database_backup_lsn or first_lsn equals the set's database LSN, and
            // whose type is the same or 'D'.
            List<SQLBackupSet> sqlQueryResults = BuildBackupSetsFromSQLInstance(string.Format(SqlBackupSetQuery, backupSetQueryFilter), backupSetBuilder);
            // Sorts newest first, so index 0 is the latest match. For example, finish dates 10:00
            // and 12:00 put the 12:00 set first.
            sqlQueryResults.Sort((a, b) => b.FinishDate.CompareTo(a.FinishDate));

            if (!sqlQueryResults.Any())
            {
                return backupSet;
            }

            return sqlQueryResults[0];
        }

        /// <summary>
        /// Doubles single quotes so the value can sit inside a '...' literal. For example, O'Brien
        /// becomes O''Brien. Null passes through as null.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Doubles closing brackets so a name can sit inside [...]. For example, a]b becomes a]]b.
        /// </summary>
        private static string EscapeSqlIdentifier(string value)
        {
            return value == null ? null : value.Replace("]", "]]");
        }

        /// <summary>
        /// HEADERONLY puts this text in BackupName for a backup set it cannot read without its
        /// password.
        /// </summary>
        private static readonly string PasswordProtectedDefaultName = "*** PASSWORD PROTECTED ***";
        /// <summary>
        /// {0} takes the escaped disk path. Callers may append a WITH clause after the closing
        /// quote.
        /// </summary>
        private static readonly string SqlHeaderQuery = "RESTORE HEADERONLY FROM DISK = '{0}'";
        /// <summary>
        /// The trailing space is part of the template; a WITH clause is appended after it.
        /// </summary>
        private static readonly string SqlLabelQuery = "RESTORE LABELONLY FROM DISK = '{0}' ";
        /// <summary>
        /// A substring of the server error raised when a media family cannot be processed. It is
        /// matched with Contains, not with an error number.
        /// </summary>
        private static readonly string SQLVersionErrorIdentifier = "cannot process this media family";
        /// <summary>
        /// Marker value of BackupName that makes the header read throw as incompatible.
        /// </summary>
        private static readonly string SQLBakVersionError = "*** INCOMPLETE ***";

        /// <summary>
        /// Returns Name from dbo.Objects for objects of one ClassId that appear in the first ten
        /// dbo.Dependencies rows whose dependant has another fixed ClassId. The query runs against
        /// the connection's own database.
        /// </summary>
        private static readonly string SqlGetCentralAdminDb = @"select Name from dbo.Objects where ClassId = '3D4F5451-1735-48BB-B920-76C1EC240B1D' AND dbo.Objects.Id in (
	                                        SELECT TOP 10 ObjectId FROM dbo.Dependencies 
		                                        INNER JOIN dbo.Objects
			                                        ON DependantId = Id 
	                                        where ClassId = '4C0FA7BC-0812-4ED2-80AB-89D752898BC6')";

        /// <summary>
        /// Positional slots: {0} finish date, {1} escaped database name, {2} database LSN (used
        /// twice), {3} backup type letter.
        /// </summary>
        private static readonly string RebuildBackupSetFilter = "WHERE msdb.dbo.backupmediafamily.device_type = 2 AND " +
                                                        "msdb.dbo.backupset.backup_finish_date <= (CONVERT(datetime, '{0}')) AND " +
                                                        "msdb.dbo.backupset.database_name  = '{1}' AND " +
                                                        "(msdb.dbo.backupset.database_backup_lsn = {2} or msdb.dbo.backupset.first_lsn = {2}) AND" +
                                                        "(type = '{3}' or type = 'D')";

        /// <summary>
        /// Joins media family, backup set and media set on media_set_id. That gives one row per
        /// family per backup set, so a striped backup produces several rows. {0} takes a full WHERE
        /// clause or is left empty.
        /// </summary>
        private static readonly string SqlBackupSetQuery =
                                         #region FROM_SQL
                                         "SELECT " +
                                         " CONVERT(CHAR(100), SERVERPROPERTY('ComputerNamePhysicalNetBIOS'))	AS server, " +
                                         " msdb.dbo.backupset.name				                    AS name, " +
                                         " msdb.dbo.backupset.position				                AS position, " +
                                         " msdb.dbo.backupset.is_password_protected                 AS password, " +
                                         " msdb.dbo.backupmediaset.is_password_protected            AS media_pass, " +
                                         " msdb.dbo.backupset.database_name			                AS database_name, " +
                                         " msdb.dbo.backupset.backup_start_date		                AS backup_start_date," +
                                         " msdb.dbo.backupset.backup_finish_date	                AS backup_finish_date," +
                                         " msdb.dbo.backupset.type					                AS type, " +
                                         " msdb.dbo.backupset.database_backup_lsn	                AS database_backup_lsn, " +
                                         " msdb.dbo.backupset.checkpoint_lsn		                AS checkpoint_lsn, " +
                                         " msdb.dbo.backupmediafamily.physical_device_name          AS physical_device_name, " +
                                         " msdb.dbo.backupset.first_lsn				                AS first_lsn, " +
                                         " msdb.dbo.backupset.last_lsn				                AS last_lsn, " +
                                         " msdb.dbo.backupset.backup_size			                AS backup_size, " +
                                         " msdb.dbo.backupmediafamily.media_set_id                  AS media_set_id, " +
                                         " msdb.dbo.backupset.last_family_number                    AS last_family_number, " +
                                         " msdb.dbo.backupmediafamily.family_sequence_number        AS family_sequence_number " +
                                         " FROM msdb.dbo.backupmediafamily " +
                                         " INNER JOIN msdb.dbo.backupset " +
                                         "ON msdb.dbo.backupmediafamily.media_set_id = msdb.dbo.backupset.media_set_id " +
                                         "INNER JOIN msdb.dbo.backupmediaset " +
                                         "ON msdb.dbo.backupmediafamily.media_set_id = msdb.dbo.backupmediaset.media_set_id" +
                                         " {0}" +
                                         " ORDER BY msdb.dbo.backupset.database_name, msdb.dbo.backupset.backup_finish_date, msdb.dbo.backupmediafamily.family_sequence_number";
                                         #endregion FROM_SQL        

        /// <summary>
        /// Build SQLBackupSet from backupSetBuilder with the BackupSetFilter retrieved from the sqlInstance (sqlConnectionString)
        /// </summary>
        /// <param name="backupSetFilter"></param>
        /// <returns></returns>
        private static List<SQLBackupSet> BuildBackupSetsFromSQLInstance(BackupSetFilter backupSetFilter, BackupSetBuilder builder)
        {
            // The filter object produces the WHERE text from the builder's content databases, and
            // it goes into the {0} slot of the msdb query.
            return BuildBackupSetsFromSQLInstance(string.Format(SqlBackupSetQuery, backupSetFilter.GetSqlRepresentation(builder.ContentDatabases)), builder);
        }

        /// <summary>
        /// Build a SQLBackupSet different way of regular Builds because of the Flexibilty of the SQLBackupSetConditions
        /// </summary>
        /// <param name="sqlQuery"></param>
        /// <param name="builder"></param>
        /// <returns></returns>
        private static List<SQLBackupSet> BuildBackupSetsFromSQLInstance(string sqlQuery, BackupSetBuilder builder)
        {
            // The column names read below must match the aliases in SqlBackupSetQuery.
            List<SQLBackupSet> returnValue = new List<SQLBackupSet>();
            // Encrypted once per call. Every set built from this server then carries the same
            // value, which RebuildSqlBackupSet later uses to reconnect.
            var encryptedSqlConnectionString = Encryption.EncryptionHelper.QuickEncrypt(builder.SqlConnectionString);

            using (var connection = new SqlConnection(builder.SqlConnectionString))
            using (var command = new SqlCommand(sqlQuery, connection))
            {
                // The connection opens only after the command is built, and the using blocks close
                // both when the read ends or fails.
                connection.Open();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string machineName = reader["server"].ToString();
                        string backupName = reader["name"].ToString();
                        string databaseName = (string)reader["database_name"];
                        // Dates go through their string form and ParseDateTimeCulture rather than
                        // a direct cast, so parsing follows that helper's culture handling.
                        var backupStartDate = ParseDateTimeCulture.Instance.parseDateTimeCulture(reader["backup_start_date"].ToString());
                        var backupFinishDate = ParseDateTimeCulture.Instance.parseDateTimeCulture(reader["backup_finish_date"].ToString());
                        var mediaSetId = (int)reader["media_set_id"];
                        // The last_family_number and family_sequence_number columns are read as
                        // byte; their values become the header's family count and sequence.
                        var lastFamilyNumber = (byte)reader["last_family_number"];
                        var familySequenceNumber = (byte)reader["family_sequence_number"];
                        string type = reader["type"].ToString();
                        var physicalDeviceName = reader["physical_device_name"].ToString();
                        decimal databaseBackupLSN = (decimal)reader["database_backup_lsn"];
                        decimal firstLSN = (decimal)reader["first_lsn"];
                        decimal lastLSN = (decimal)reader["last_lsn"];
                        decimal checkpointLSN = (decimal)reader["checkpoint_lsn"];
                        decimal backupSizeBytes = (decimal)reader["backup_size"];
                        // Here position is read as int, whereas HEADERONLY yields a short.
                        int position = (int)reader["position"];
                        var backupsetPasswordProtected = (bool)reader["password"];
                        var mediasetPasswordProtected = (bool)reader["media_pass"];
                        
                        var lsnData = new LSNData(databaseBackupLSN, firstLSN, lastLSN, checkpointLSN);
                        // The media set id is an integer in msdb and becomes the same string form
                        // that LABELONLY gives for files.
                        var mediaFamilyHeader = new MediaFamilyHeader(mediaSetId.ToString(), lastFamilyNumber, familySequenceNumber, physicalDeviceName);
                        SQLBackupSet backupSet = builder.CreateBackupSet(lsnData, mediaFamilyHeader, backupFinishDate, machineName, databaseName, backupName, type, position, backupSizeBytes);
                        
                        // These three properties are set after CreateBackupSet and before the
                        // DefaultValue check.
                        backupSet.EncryptedSqlConnectionString = encryptedSqlConnectionString;
                        backupSet.IsPasswordProtected = backupsetPasswordProtected;
                        backupSet.IsMediaPasswordProtected = mediasetPasswordProtected;
                        
                        if (backupSet != SQLBackupSet.DefaultValue)
                        {
                            returnValue.Add(backupSet);
                        }
                    }
                }
            }

            return returnValue;
        }
        /// <summary>
        /// Tests whether a connection to the targeted Sql server can be created
        /// </summary>
        /// <param name="sqlCredentials"></param>
        public static bool TestSqlConnection(ISqlConnectionDataProvider sqlCredentials)
        {
            // Becomes true once CreateSQLConnection returns and the connection is disposed. A
            // failure reaches the caller as that method's exception rather than as false.
            bool result = false;
            using (SharedHelper.CreateSQLConnection(sqlCredentials.EncryptedSqlConnection))
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Tests if the bak file is accessible for the current Sql User
        /// </summary>
        public static bool ValidateFileAccessibility(ISqlConnectionDataProvider sqlCredentials, SQLBackupSet sqlBackupSet, out bool useStagingPath)
        {
            // Tries SourceFile first and MirroredBackupPath only if that fails, because ||
            // short-circuits. The assignment inside each argument records which path was last
            // checked.
            string fileToValidate;
            if (CheckSqlBackupAccessibility(sqlCredentials, fileToValidate = sqlBackupSet.SourceFile, out useStagingPath) ||
                CheckSqlBackupAccessibility(sqlCredentials, fileToValidate = sqlBackupSet.MirroredBackupPath, out useStagingPath))
            {
                // The path that passed replaces SourceFile, so later steps work with the reachable
                // copy.
                sqlBackupSet.SourceFile = fileToValidate;
                // useStagingPath holds the value from whichever check ran last, which is the one
                // that succeeded.
                return true;
            }
            return false;
        }

        /// <param name="sqlCredentials"></param>
        /// <param name="sqlBackupPath"></param>
        /// <returns>true if the file is accessible</returns>
        private static bool CheckSqlBackupAccessibility(ISqlConnectionDataProvider sqlCredentials, string sqlBackupPath, out bool useStagingPath)
        {
            // Set before the empty check, so a null or empty path gives false with no staging.
            useStagingPath = false;
            if (string.IsNullOrEmpty(sqlBackupPath))
            {
                return false;
            }

            // This checks whether SQL Server itself can reach the path.
            bool backupFileExists = HasAccessToTheFile(sqlCredentials, sqlBackupPath);
            {
                // Staging is needed when the server cannot see the file but this process can. For
                // example, server check false and local FileExists true gives useStagingPath true,
                // and the method returns true.
                useStagingPath = !backupFileExists && Melretro.IO.File.Helpers.FileExists(sqlBackupPath);
            }
            return backupFileExists || useStagingPath;
        }

        /// <summary>
        /// Every file must pass. An empty list returns true, and any exception is logged at verbose
        /// level and gives false.
        /// </summary>
        public static bool ValidateFileAccessibility(ISqlConnectionDataProvider sqlCredentials, IList<string> bakFiles, CdbRestoreSourceType sourceType = CdbRestoreSourceType.BAK_FILE)
        {
            try
            {
                foreach (var bakFile in bakFiles)
                {
                    if (!HasAccessToTheFile(sqlCredentials, bakFile, sourceType))
                    {
                        return false;
                    }
                }
            }
            catch (Exception exc)
            {
                Logger.Instance.Verbose(exc.Message);
                return false;
            }
            return true;
        }

        private static bool HasAccessToTheFile(ISqlConnectionDataProvider sqlCredentials, string bakFilePath, CdbRestoreSourceType sourceType = CdbRestoreSourceType.BAK_FILE)
        {
            // xp_fileexist returns a row whose first column is 1 if the server sees the file and 0
            // if it does not.
            string sqlQuery = string.Format("EXEC MASTER.DBO.XP_FILEEXIST '{0}'", EscapeSqlLiteral(bakFilePath));

            // 1. Check if the file exists
            var hasAccessToFile = true;

            using (var sqlQuerier = new SqlQuery(sqlCredentials, sqlQuery))
            {
                if (sqlQuerier.Read())
                {
                    var result = 0;
                    if (int.TryParse(sqlQuerier[0].ToString(), out result) && result == 0)
                    {
                        hasAccessToFile = false;
                    }
                }
            }

            if (!hasAccessToFile)
            {
                // 2.  Inspect the file to get access to the .BAK for the restore process (only for .BAK files)
                if (sourceType == CdbRestoreSourceType.BAK_FILE || sourceType == CdbRestoreSourceType.SHAREPOINT_BACKUP)
                {
                    var validFile = false;
                    try
                    {
                        string headerQuery = string.Format(SqlHeaderQuery, EscapeSqlLiteral(bakFilePath));

                        using (var queryHeader = new SqlQuery(sqlCredentials, headerQuery))
                        {
                            queryHeader.Read();
                        }
                        // Reaching here means HEADERONLY read without error, so the file is
                        // readable by the server.
                        validFile = true;
                    }
                    catch (Exception ex)
                    {
                        // A password failure still proves the server opened the file, so it counts
                        // as accessible.
                        if (IsMediaPasswordException(ex))
                        {
                            validFile = true;
                        }
                        else
                        {
                            // Returns false at once, since hasAccessToFile is false on this path.
                            // The cluster check below is skipped.
                            return hasAccessToFile;
                        }
                    }

                    hasAccessToFile = validFile;
                }
            }

            // Runs a server query, and for clustered servers a drive query, every time this point
            // is reached, whatever the source type.
            var info = GetSqlServerInformation(sqlCredentials);

            // For an MDF source on a server reporting cluster limitations, access is always
            // denied, even when the checks above passed.
            if (sourceType == CdbRestoreSourceType.MDF_FILE && info.HasClusterLimitations)
            {
                // SQL Server Active passive cluster on local account source file guaranteed to fail since that account most likely not exists on destination machine.
                hasAccessToFile = false;
            }

            return hasAccessToFile;
        }

        /// <summary>
        /// Returns the names found. A SqlException is logged and returns whatever was read before
        /// it; any other exception reaches the caller.
        /// </summary>
        public static List<string> GetCentralAdminContentDb(ISqlConnectionDataProvider sqlCredentials)
        {
            var contentDb = new List<string>();
            try
            {
                using (var sqlQuery = new SqlQuery(sqlCredentials, SqlGetCentralAdminDb))
                {
                    while (sqlQuery.Read())
                    {
                        contentDb.Add(sqlQuery[0].ToString());
                    }
                }
            }
            catch (SqlException sqlEx)
            {
                Logger.Instance.Error(sqlEx);
            }
            return contentDb;
        }

        public static bool IsDBOwner(ISqlConnectionDataProvider sqlCredentials)
        {
            // IS_MEMBER gives 1 for a member and 0 for a non-member. A NULL result becomes an
            // empty string that fails TryParse, so the method returns false.
            string sqlQuery = string.Format("SELECT IS_MEMBER('db_owner')");
            try
            {
                using (var sqlQuerier = new SqlQuery(sqlCredentials, sqlQuery))
                {

                    if (sqlQuerier.Read())
                    {
                        int result = 0;
                        if (int.TryParse(sqlQuerier[0].ToString(), out result))
                        {
                            // Only the exact value 1 counts as membership.
                            return result == 1;
                        }
                    }
                }
            }
            catch (SqlException sqlEx)
            {
                Logger.Instance.Error(sqlEx);
            }
            return false;
        }

        /// <summary>
        /// Returns true only when IS_SRVROLEMEMBER yields 1. Zero, NULL or no row give false, and a
        /// SqlException is logged and rethrown as a PBException.
        /// </summary>
        public static bool HasThisRole(ISqlConnectionDataProvider sqlCredentials, string role = "sysadmin")
        {
            // The role name is placed in a quoted literal with its quotes doubled. The default
            // asks about sysadmin.
            string sqlQuery = string.Format("SELECT IS_SRVROLEMEMBER('{0}') has_this_role", EscapeSqlLiteral(role));
            var hasRole = false;
            try
            {
                using (var sqlQuerier = new SqlQuery(sqlCredentials, sqlQuery))
                {
                    if (sqlQuerier.Read())
                    {
                        int result = 0;
                        if (int.TryParse(sqlQuerier[0].ToString(), out result))
                        {
                            return result == 1;
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                // The connection string is decrypted only to put the login, role and server into
                // the error message.
                var sqlConnectionStringBuilder = new SqlConnectionStringBuilder(EncryptionHelper.QuickDecrypt(sqlCredentials.EncryptedSqlConnection));
                var message = string.Format(ErrorMessages._ErrorCheckingUserRole, sqlConnectionStringBuilder.UserID, role, sqlConnectionStringBuilder.DataSource, ex.Message);
                Logger.Instance.Error(message, ex);
                throw new PBException(message);
            }

            // Nothing assigns true to hasRole, so this path always returns false.
            return hasRole;
        }

        /// <summary>
        /// Both arguments are encrypted. The database name is decrypted before the emptiness check
        /// so the warning below can name it.
        /// </summary>
        public static void DeleteMountedDatabase(string encryptedSqlConnection, string encryptedSqlDatabaseName, bool detachMountedDatabase = false)
        {
            var sqlDbName = EncryptionHelper.QuickDecrypt(encryptedSqlDatabaseName);
            if (!string.IsNullOrEmpty(encryptedSqlConnection)
                && !string.IsNullOrEmpty(encryptedSqlDatabaseName))
            {
                // The login, password and data source are taken from the decrypted connection
                // string and passed on, so the called method opens its own connection.
                var sqlConnectionStringBuilder = new SqlConnectionStringBuilder(EncryptionHelper.QuickDecrypt(encryptedSqlConnection));
                var sqlUserName = sqlConnectionStringBuilder.UserID;
                var sqlUserPassword = sqlConnectionStringBuilder.Password;

                //if SQL Server is remote, get the remote SQL Server name from the connection string
                var sqlServer = sqlConnectionStringBuilder.DataSource;

                // Detach keeps the data files on disk, while the delete path drops the database
                // and then removes its files.
                if (detachMountedDatabase)
                {
                    DetachMountedDatabase(sqlServer, sqlDbName, sqlUserName, sqlUserPassword);
                }
                else
                {
                    DeleteMountedDatabase(sqlServer, sqlDbName, sqlUserName, sqlUserPassword);
                }
            }
            else
            {
                Logger.Instance.Warn(string.Format("Cannot delete mounted content database, error while trying to verify the Database connection to: {0}", sqlDbName));
            }
        }

        /// <summary>
        /// Errors never reach the caller: SQL errors during the commands are handled inside, and
        /// any other failure is logged as a warning.
        /// </summary>
        public static void DetachMountedDatabase(string sqlServerName, string dbName, string dbUserName, string dbUserPassword)
        {
            try
            {
                using (SqlConnection conSQL = SharedHelper.BackupSQLConnection(sqlServerName, dbUserName, dbUserPassword, null))
                {
                    try
                    {
                        // Offline
                        new SqlCommand(string.Format("ALTER DATABASE [{0}] SET OFFLINE WITH ROLLBACK IMMEDIATE", EscapeSqlIdentifier(dbName)), conSQL).ExecuteNonQuery();
                        // Online
                        new SqlCommand(string.Format("ALTER DATABASE [{0}] SET ONLINE", EscapeSqlIdentifier(dbName)), conSQL).ExecuteNonQuery();
                        // Delete the mounted content database without deleting files.
                        new SqlCommand(string.Format("EXEC sp_detach_db '{0}', 'true'", EscapeSqlLiteral(dbName)), conSQL).ExecuteNonQuery();
                    }
                    catch (SqlException sqlEx)
                    {
                        // if unable to detach because files don't exists we should drop the database.
                        if (sqlEx.Message.Contains("Operating system error 2"))
                        {
                            //The detach process will fail on the file checkExistence stage because the DB restored doesn't exist on the specified location, let's stop it here and manually drop the DB
                            new SqlCommand(string.Format("DROP DATABASE [{0}]", EscapeSqlIdentifier(dbName)), conSQL).ExecuteNonQuery();
                        }
                        else
                        {
                            // Any other SQL error is logged at debug level only, and the database
                            // may stay attached.
                            Logger.Instance.Debug(string.Format("SQL Ex: {0}", sqlEx.Message));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn(string.Format("Cannot delete mounted content database: {0}\\{1}", sqlServerName, dbName), ex);
            }
        }


        // drop database. It supports remote SQL
        public static void DeleteMountedDatabase(string sqlServerName, string dbName, string dbUserName, string dbUserPassword)
        {
            // serverName comes out as the physical NetBIOS name reported with the files, or stays
            // as sqlServerName when nothing is returned.
            string serverName;
            // The file paths must be read before the DROP, because sys.master_files no longer
            // lists them after the database is gone.
            List<string> paths = GetSQLDatabaseFiles(sqlServerName, dbName, dbUserName, dbUserPassword, out serverName);

            try
            {
                using (SqlConnection conSQL = SharedHelper.BackupSQLConnection(sqlServerName, dbUserName, dbUserPassword, null))
                {
                    Logger.Instance.Debug(string.Format("Delete mounted content database: {0}\\{1}", sqlServerName, dbName));
                    // The IF EXISTS makes a missing database a no-op. SINGLE_USER WITH ROLLBACK
                    // IMMEDIATE ends other sessions so the DROP can run.
                    new SqlCommand(string.Format("IF EXISTS (SELECT name FROM master.dbo.sysdatabases WHERE name = N'{0}') BEGIN ALTER DATABASE [{1}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE; DROP DATABASE [{1}]; END", EscapeSqlLiteral(dbName), EscapeSqlIdentifier(dbName)), conSQL).ExecuteNonQuery();
                }
                
                foreach (string path in paths)
                {
                    string deletepath = path;
                    // A local server path is rewritten into an administrative share. For example,
                    // D:\Data\db.mdf on host SQL01 becomes \\SQL01\D$\Data\db.mdf.
                    if (!SharedHelper.PathIsUNC(path))
                    {
                        deletepath = path.Replace(":", "$");
                        deletepath = @"\\" + serverName + @"\" + deletepath;
                    }
                    // Files are deleted one by one. The first failure jumps to the catch, so the
                    // remaining paths are not attempted.
                    Melretro.IO.File.Helpers.DeleteFile(deletepath);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn(string.Format("Cannot delete mounted content database: {0}\\{1}", sqlServerName, dbName), ex);
            }
        }

        /// <summary>
        /// Failures are logged and give the paths gathered so far, which may be an empty list.
        /// serverName keeps the input value unless at least one row was read.
        /// </summary>
        private static List<string> GetSQLDatabaseFiles(string sqlServerName, string dbName, string sqlUserName, string sqlUserPassword, out string serverName)
        {
            var paths = new List<string>();
            serverName = sqlServerName;
            try
            {
                using (SqlConnection conSQL = SharedHelper.BackupSQLConnection(sqlServerName, sqlUserName, sqlUserPassword, null))
                {
                    // Lists every physical file of the named database together with the host's
                    // physical NetBIOS name.
                    SqlCommand sqlCommand = new SqlCommand(string.Format("SELECT CONVERT(CHAR(100), SERVERPROPERTY('ComputerNamePhysicalNetBIOS')) as serverName, physical_name FROM sys.master_files mf INNER JOIN sys.[databases] d " +
                        " ON mf.[database_id] = d.[database_id] " +
                        " WHERE d.[name] = '{0}'", EscapeSqlLiteral(dbName)), conSQL);

                    using (SqlDataReader dataReader = sqlCommand.ExecuteReader())
                    {
                        while (dataReader.Read())
                        {
                            string physicalPath = dataReader["physical_name"].ToString();
                            // Each row overwrites serverName, so the last row's value is the one
                            // returned.
                            serverName = dataReader["serverName"].ToString();
                            if (!string.IsNullOrEmpty(physicalPath))
                            {
                                paths.Add(physicalPath);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn(string.Format("Error retrieving delete mounted content database file location: {0}\\{1}", sqlServerName, dbName), ex);
            }
            return paths;
        }

        /// <summary>
        /// Returns null without querying the registry if the property query yields no row.
        /// </summary>
        public static SQLServerInformation GetSqlServerInformation(ISqlConnectionDataProvider sqlCredential)
        {
            SQLServerInformation result = null;

            var queryforSqlServerInfo = string.Format("select SERVERPROPERTY('IsClustered') as IsClustered, " +
                                           "SERVERPROPERTY('ComputerNamePhysicalNetBIOS') as ServerName, " +
                                           "SERVERPROPERTY('productversion') as sqlversion");

            using (var sqlQuery = new SqlQuery(sqlCredential, queryforSqlServerInfo))
            {
                if (sqlQuery.Read())
                {
                    // IsClustered is read as an int, where any non-zero value means clustered.
                    // Only clustered servers get their shared drives loaded.
                    var isClustered = sqlQuery.GetValue<int>("IsClustered") != 0;
                    var serverName = sqlQuery.GetValue<string>("ServerName");
                    var sqlVersion = sqlQuery.GetValue<string>("sqlversion");
                    result = new SQLServerInformation(serverName, sqlVersion, isClustered);
                    if (isClustered)
                    {
                        RetrieveClusterDrives(sqlCredential, result.ClusterDrives);
                    }
                }
            }
            try
            {
                // Reads the local client alias for the instance name with parseServerName false,
                // which keeps the raw alias target, for example host\INST,1500.
                result.Cliconfg = ReadSqlAliasRegistryKey(@"SOFTWARE\Microsoft\MSSQLServer\Client\ConnectTo", sqlCredential.SqlInstanceName, false);
            }
            catch (PBException ex)
            {
                // Only a PBException from the registry read is caught; the result is still
                // returned without Cliconfg.
                var warnMsg = string.Format("Unable to read clicong value from the local server {0} ", Environment.MachineName);
                Logger.Instance.Warn(warnMsg, ex);
            }

            return result;
        }

        /// <summary>
        /// Appends to the caller's list, here SQLServerInformation.ClusterDrives, one entry for
        /// each drive the view returns.
        /// </summary>
        private static void RetrieveClusterDrives(ISqlConnectionDataProvider sqlCredentials, IList<string> clusterDrives)
        {
            var queryForClusterDrives = "SELECT [DriveName] FROM [master].[sys].[dm_io_cluster_shared_drives]";
            
            using (var sqlQuery = new SqlQuery(sqlCredentials, queryForClusterDrives))
            {
                while (sqlQuery.Read())
                {
                    clusterDrives.Add(sqlQuery.GetValue<string>("DriveName"));
                }
            }
        }

        /// <summary>
        /// Returns null when the key or the value is missing. Otherwise it returns the second
        /// comma-separated field in upper case; for example, DBMSSOCN,sqlhost\INST,1433 gives
        /// SQLHOST\INST.
        /// </summary>
        public static string ReadSqlInstanceRegistryKey(string registryPath, string sqlAlias)
        {
            try
            {
                string regHostname = null;
                using (var key = Registry.LocalMachine.OpenSubKey(registryPath))
                {
                    if (key != null)
                    {
                        var keyValue = key.GetValue(sqlAlias);
                        if (keyValue != null)
                        {
                            regHostname = keyValue.ToString();
                            // A value with no comma makes index 1 fail, and that error is wrapped
                            // in the PBException below.
                            regHostname = regHostname.Split(',')[1].ToUpper();
                        }
                    }
                }
                return regHostname;
            }
            catch (Exception exc)
            {
                throw new PBException(string.Format("Could not parse SQL instance {0} because of: {1}", sqlAlias, exc.Message), exc);
            }
        }

        /// <summary>
        /// Returns the alias target with its port. With parseServerName set, it returns instead the
        /// upper-cased DNS computer name of the host part before the backslash or port.
        /// </summary>
        public static string ReadSqlAliasRegistryKey(string registryPath, string sqlAlias, bool parseServerName = true)
        {
            // Any failure, including a malformed value or a DNS lookup error, is rethrown as a
            // PBException that names the alias.
            try
            {
                string regHostname = null;
                using (var key = Registry.LocalMachine.OpenSubKey(registryPath))
                {
                    if (key != null)
                    {
                        var keyValue = key.GetValue(sqlAlias);
                        if (keyValue != null)
                        {
                            // The raw value is the protocol, the server and an optional port,
                            // separated by commas.
                            regHostname = keyValue.ToString();
                            Logger.Instance.Debug(string.Format("SQL alias registry string: {0}", regHostname));
                            regHostname = ResolveSQLAlias(regHostname);
                            if (parseServerName)
                            {
                                //Registry key example to parse: DBMSSOCN,SQL_SERVER_NAME,DEFAULT_PORT
                                // Or DBMSSOCN,SQL_SERVER_NAME\INSTANCE_NAME,NON_DEFAULT_PORT
                                regHostname = SharedHelper.GetComputerNameFromDns(regHostname.Split('\\', ',')[0]);
                                regHostname = regHostname.ToUpper();
                                Logger.Instance.Debug(string.Format("SQL Alias {0} resolved to server: {1}", sqlAlias, regHostname));
                            }
                        }
                    }
                }
                return regHostname;
            }
            catch (Exception exc)
            {
                throw new PBException(string.Format("Could not parse SQL alias {0} because of: {1}", sqlAlias, exc.Message), exc);
            }
        }

        /// <summary>
        /// Keeps the second field and appends the third only when it is an integer port. For
        /// example, DBMSSOCN,host,1433 gives host,1433, but DBMSSOCN,host,abc gives host.
        /// </summary>
        private static string ResolveSQLAlias(string registryValue)
        {
            var split = registryValue.Split(',');
            // A value with fewer than two fields throws here, and the calling method wraps that
            // error in a PBException.
            var aliasValue = split[1];

            int instancePort;
            if (split.Length > 2 && Int32.TryParse(split[2], out instancePort))
            {
                aliasValue = string.Format("{0},{1}", split[1], split[2]);
            }
            return aliasValue;
        }
    }
}
