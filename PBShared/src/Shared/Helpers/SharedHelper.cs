using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;
using Melretro.IO;
using Melretro.Pointbackup.Shared.Encryption;

namespace Melretro.Pointbackup.Shared.Helpers
{
    /// <summary>
    /// Helpers shared by the console, the management service and the backup service.
    /// </summary>
    public static class SharedHelper
    {
        #region Paths

        /// <summary>
        /// True for a UNC path such as \\server\share\folder.
        /// </summary>
        public static bool PathIsUNC(string path)
        {
            return path != null && path.Length > 2 && path.StartsWith(@"\\") && path[2] != '\\';
        }

        /// <summary>
        /// The file name as the directory holds it: surrounding blanks and path separators are
        /// removed, and when the directory has an entry of that name in another letter case (a VSS
        /// writer reports names in any case) the entry's own name is returned.
        /// </summary>
        public static string SanitizeFileName(string dirPath, string fileName)
        {
            string name = fileName.Trim().Trim('\\', '/');
            if (!Directory.Exists(dirPath))
            {
                return name;
            }
            string match = Directory.GetFileSystemEntries(dirPath).Select(Path.GetFileName)
                .FirstOrDefault(entry => string.Equals(entry, name, StringComparison.OrdinalIgnoreCase));
            return match ?? name;
        }

        /// <summary>
        /// Checks that the backup set's directory exists in the storage; throws PBException when it
        /// does not.
        /// </summary>
        public static void OpenBackupSetDirectory(StorageSession storageSession, IBackupSetInfo backupSetInfo)
        {
            if (!storageSession.DirectoryExists(backupSetInfo.BackupSetDirectory))
            {
                throw new PBException(string.Format("The backup set directory {0} does not exist.", backupSetInfo.BackupSetDirectory));
            }
        }

        #endregion Paths

        #region SQL

        /// <summary>
        /// Decrypts the connection string and returns the connection opened. Failures, a
        /// SqlException among them, reach the caller unchanged.
        /// </summary>
        public static SqlConnection CreateSQLConnection(string encryptedConnectionString)
        {
            return OpenConnection(EncryptionHelper.QuickDecrypt(encryptedConnectionString));
        }

        /// <summary>
        /// Returns an opened connection to the server. Without a user name the connection uses
        /// the process's Windows account; without a database it goes to master, so that the
        /// caller can take any other database offline or drop it.
        /// </summary>
        public static SqlConnection BackupSQLConnection(string sqlServer, string user, string password, string database)
        {
            var builder = new SqlConnectionStringBuilder();
            builder.DataSource = sqlServer;
            builder.InitialCatalog = string.IsNullOrEmpty(database) ? "master" : database;
            if (string.IsNullOrEmpty(user))
            {
                builder.IntegratedSecurity = true;
            }
            else
            {
                builder.UserID = user;
                builder.Password = password ?? string.Empty;
            }
            return OpenConnection(builder.ConnectionString);
        }

        /// <summary>
        /// The differential base LSN of the database's primary data file on the SQL Server
        /// instance (Windows authentication): the LSN of its last full backup, which a
        /// differential backup builds on. Null when the database is unknown or has no full backup.
        /// </summary>
        public static decimal? GetDatabaseDifferentialBaseLsn(string sqlInstance, string dbName)
        {
            using (SqlConnection connection = BackupSQLConnection(sqlInstance, null, null, null))
            {
                return GetDatabaseDifferentialBaseLsn(connection, dbName);
            }
        }

        /// <summary>
        /// As GetDatabaseDifferentialBaseLsn, through the given (plain) connection string.
        /// </summary>
        public static decimal? GetDatabaseDifferentialBaseLsnFromSqlConnection(string connectionString, string dbName)
        {
            using (SqlConnection connection = OpenConnection(connectionString))
            {
                return GetDatabaseDifferentialBaseLsn(connection, dbName);
            }
        }

        private static decimal? GetDatabaseDifferentialBaseLsn(SqlConnection connection, string dbName)
        {
            using (var command = new SqlCommand("SELECT differential_base_lsn FROM sys.master_files WHERE database_id = DB_ID(@databaseName) AND file_id = 1", connection))
            {
                command.Parameters.AddWithValue("@databaseName", dbName);
                object lsn = command.ExecuteScalar();
                return lsn == null || lsn == DBNull.Value ? (decimal?)null : System.Convert.ToDecimal(lsn);
            }
        }

        private static SqlConnection OpenConnection(string connectionString)
        {
            var connection = new SqlConnection(connectionString);
            try
            {
                connection.Open();
            }
            catch
            {
                connection.Dispose();
                throw;
            }
            return connection;
        }

        #endregion SQL

        #region Network

        /// <summary>
        /// Asks DNS for the host's name and returns its first label, the computer name: srv1 and
        /// srv1.corp.local both give srv1, and an IP address gives the name it maps back to (or
        /// the address itself when DNS has no name for it).
        /// </summary>
        public static string GetComputerNameFromDns(string host)
        {
            string hostName = Dns.GetHostEntry(host).HostName;
            IPAddress address;
            return IPAddress.TryParse(hostName, out address) ? hostName : hostName.Split('.')[0];
        }

        #endregion Network

        #region Serialization

        /// <summary>
        /// Serializes the object graph with BinaryFormatter.
        /// </summary>
        public static byte[] Convert(object graph)
        {
            using (var stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, graph);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Reads an object graph written by Convert(object) from the stream's current position.
        /// </summary>
        public static T Convert<T>(Stream stream)
        {
            return (T)new BinaryFormatter().Deserialize(stream);
        }

        #endregion Serialization
    }
}
