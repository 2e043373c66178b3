/*
 * Tests SQLHelper and its helper types without a database server. Registry alias lookups run
 * against a fresh subkey under HKEY_LOCAL_MACHINE that is unique to each test instance and deleted
 * by Dispose. Connection paths use an encrypted connection string to a loopback port that was free
 * a moment before, so every connection attempt fails quickly. The other tests check the SQL text
 * built by BackupSetFilter and SQLBackupPreferences, how BackupSetBuilder folds mirrored media
 * families into one set, and date parsing under two cultures.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Melretro.Pointbackup.Shared;
using Melretro.Pointbackup.Shared.Encryption;
using Melretro.Pointbackup.Shared.SQL;
using Microsoft.Win32;
using Xunit;

namespace Pointbackup.Tests
{
    /// <summary>
    /// SQLHelper against Mono's file-backed registry, and its error paths against a local
    /// port where no SQL Server listens.
    /// </summary>
    public class SQLHelperTests : IDisposable
    {
        /// <summary>
        /// A new GUID per test instance keeps runs from sharing or inheriting registry values.
        /// </summary>
        private readonly string _RegistryPath = @"SOFTWARE\PointbackupTests-" + Guid.NewGuid().ToString("N");

        private sealed class Credentials : ISqlConnectionDataProvider
        {
            public string EncryptedSqlConnection { get; set; }
            public string SqlInstanceName { get; set; }
        }

        public void Dispose()
        {
            // The false argument tells DeleteSubKeyTree not to throw when the subkey is missing,
            // so Dispose also works when a test wrote nothing.
            Registry.LocalMachine.DeleteSubKeyTree(_RegistryPath, false);
        }

        private void WriteAlias(string alias, string value)
        {
            // CreateSubKey opens the key or creates it, so several writes in one test add values
            // to the same key.
            using (var key = Registry.LocalMachine.CreateSubKey(_RegistryPath))
            {
                key.SetValue(alias, value);
            }
        }

        /// <summary>
        /// A connection string to a loopback port that was just free, so the connection is refused.
        /// </summary>
        private static string ClosedPortConnectionString(string user)
        {
            // Port 0 lets the system pick a free port; stopping the listener frees it again, so no
            // server should answer there.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // Connect Timeout=1 keeps each failed attempt short, and Pooling=false stops one
            // attempt's connection from being reused by the next; the user goes into the string as
            // given.
            return string.Format("Data Source=127.0.0.1,{0};User ID={1};Password=pw;Connect Timeout=1;Pooling=false", port, user);
        }

        private static Credentials UnreachableServer(string user = "backupUser")
        {
            // The connection string is encrypted with EncryptionHelper.QuickEncrypt before it is
            // stored on the credentials.
            return new Credentials
            {
                EncryptedSqlConnection = EncryptionHelper.QuickEncrypt(ClosedPortConnectionString(user)),
                SqlInstanceName = "PBTEST"
            };
        }

        [Fact]
        public void ReadSqlAliasRegistryKey_ResolvesAliasFromRegistry()
        {
            // An alias value is protocol, server and port separated by commas; with false as the
            // third argument the protocol is dropped and server and port are kept.
            WriteAlias("PBALIAS", @"DBMSSOCN,localhost\SHAREPOINT,1433");

            Assert.Equal(@"localhost\SHAREPOINT,1433", SQLHelper.ReadSqlAliasRegistryKey(_RegistryPath, "PBALIAS", false));
        }

        /// <summary>
        /// A port that is not a number, such as "abc", is dropped with its comma, and a value with
        /// no port field gives just the server.
        /// </summary>
        [Theory]
        [InlineData(@"DBMSSOCN,srv1\INST,1433", @"srv1\INST,1433")]
        [InlineData("DBMSSOCN,srv1,abc", "srv1")]
        [InlineData("DBMSNPN,srv1", "srv1")]
        public void ReadSqlAliasRegistryKey_KeepsNumericPortOnly(string registryValue, string expected)
        {
            WriteAlias("PBALIAS", registryValue);

            Assert.Equal(expected, SQLHelper.ReadSqlAliasRegistryKey(_RegistryPath, "PBALIAS", false));
        }

        [Fact]
        public void ReadSqlAliasRegistryKey_ParsesServerNameOfDefaultInstanceWithPort()
        {
            WriteAlias("PBALIAS", "DBMSSOCN,localhost,1433");

            // Without the third argument only the server name comes back, upper-cased:
            // "localhost,1433" gives "LOCALHOST".
            Assert.Equal("LOCALHOST", SQLHelper.ReadSqlAliasRegistryKey(_RegistryPath, "PBALIAS"));
        }

        [Fact]
        public void RegistryReaders_GiveNullForMissingKeyOrValue_AndPBExceptionForBadValue()
        {
            // A value holding only the protocol has no server field to read.
            WriteAlias("PBALIAS", "DBMSSOCN");
            string missingKey = _RegistryPath + @"\Missing";

            // A missing key or a missing value gives null from both readers instead of an
            // exception.
            Assert.Null(SQLHelper.ReadSqlAliasRegistryKey(missingKey, "PBALIAS"));
            Assert.Null(SQLHelper.ReadSqlAliasRegistryKey(_RegistryPath, "OTHER"));
            Assert.Null(SQLHelper.ReadSqlInstanceRegistryKey(missingKey, "PBALIAS"));
            Assert.Null(SQLHelper.ReadSqlInstanceRegistryKey(_RegistryPath, "OTHER"));

            // The bad value surfaces as a PBException that wraps the IndexOutOfRangeException and
            // names the alias in its message.
            var aliasEx = Assert.Throws<PBException>(() => SQLHelper.ReadSqlAliasRegistryKey(_RegistryPath, "PBALIAS", false));
            Assert.IsType<IndexOutOfRangeException>(aliasEx.InnerException);
            Assert.Contains("PBALIAS", aliasEx.Message);
            Assert.Throws<PBException>(() => SQLHelper.ReadSqlInstanceRegistryKey(_RegistryPath, "PBALIAS"));
        }

        [Fact]
        public void ReadSqlInstanceRegistryKey_ReturnsUpperCasedServerField()
        {
            WriteAlias("PBALIAS", @"DBMSSOCN,srv1\inst,1433");

            // The instance reader keeps the server field with its instance name, upper-cased, and
            // drops the port.
            Assert.Equal(@"SRV1\INST", SQLHelper.ReadSqlInstanceRegistryKey(_RegistryPath, "PBALIAS"));
        }

        [Fact]
        public void UnreachableServer_SqlExceptionPropagatesOrTurnsIntoTheDocumentedResult()
        {
            var credentials = UnreachableServer();

            // Each method treats the refused connection in its own way: TestSqlConnection and the
            // SqlQuery constructor let SqlException out, while the others give false or an empty
            // result.
            Assert.Throws<SqlException>(() => SQLHelper.TestSqlConnection(credentials));
            Assert.Throws<SqlException>(() => new SqlQuery(credentials, "SELECT 1"));
            Assert.False(SQLHelper.IsDBOwner(credentials));
            Assert.Empty(SQLHelper.GetCentralAdminContentDb(credentials));
            Assert.False(SQLHelper.ValidateFileAccessibility(credentials, new[] { @"C:\backups\a.bak" }));
            // With an empty file list ValidateFileAccessibility returns true even though the
            // server cannot be reached.
            Assert.True(SQLHelper.ValidateFileAccessibility(credentials, new string[0]));
        }

        [Fact]
        public void HasThisRole_ReportsUserOfTheDecryptedConnectionString()
        {
            // The user name with a quote goes in encrypted, and the PBException message must show
            // it exactly as written.
            var ex = Assert.Throws<PBException>(() => SQLHelper.HasThisRole(UnreachableServer("o'neil")));

            Assert.Contains("o'neil", ex.Message);
        }

        [Fact]
        public void DeleteMountedDatabase_WithoutDatabaseNameDoesNothing()
        {
            // With a null database name the call returns without throwing, whether the connection
            // string is present or null.
            SQLHelper.DeleteMountedDatabase(UnreachableServer().EncryptedSqlConnection, null);
            SQLHelper.DeleteMountedDatabase(null, null);
        }

        [Fact]
        public void BackupSetFilter_RestrictsToContentDatabases()
        {
            var filter = new BackupSetFilter();

            // Names become N'...' literals with embedded quotes doubled, so O'Brien becomes
            // N'O''Brien'. An empty list adds "1 = 0", which matches no row, while null adds no
            // name clause at all.
            Assert.Equal("WHERE msdb.dbo.backupmediafamily.device_type = 2 AND msdb.dbo.backupset.type IN ('D', 'I', 'L') AND " +
                         "msdb.dbo.backupset.database_name IN (N'WSS_Content', N'O''Brien')",
                         filter.GetSqlRepresentation(new List<string> { "WSS_Content", "O'Brien" }));
            Assert.Equal("WHERE msdb.dbo.backupmediafamily.device_type = 2 AND msdb.dbo.backupset.type IN ('D', 'I', 'L') AND 1 = 0",
                         new BackupSetFilter().GetSqlRepresentation(new List<string>()));
            Assert.Equal("WHERE msdb.dbo.backupmediafamily.device_type = 2 AND msdb.dbo.backupset.type IN ('D', 'I', 'L')",
                         new BackupSetFilter().GetSqlRepresentation(null));
        }

        /// <summary>
        /// The cases show passwordType acting as two flags: 1 adds the backup set password, 2 the
        /// media password and 3 both, joined by ", ", with the quote in it's doubled.
        /// </summary>
        [Theory]
        [InlineData(0, "")]
        [InlineData(1, "PASSWORD = N'it''s'")]
        [InlineData(2, "MEDIAPASSWORD = N'media'")]
        [InlineData(3, "PASSWORD = N'it''s', MEDIAPASSWORD = N'media'")]
        public void SQLBackupPreferences_BuildsRestoreOptions(int passwordType, string expected)
        {
            var preferences = new SQLBackupPreferences { BackupSetPassword = "it's", MediaPassword = "media" };

            Assert.Equal(expected, preferences.BuildBackupSetSecurityParams(passwordType));
        }

        [Fact]
        public void SQLBackupPreferences_WithoutPasswordsStillGivesDistinctOptions()
        {
            var preferences = new SQLBackupPreferences();
            var options = new HashSet<string>();
            foreach (int passwordType in new[] { 0, 1, 2, 3 })
            {
                options.Add(preferences.BuildBackupSetSecurityParams(passwordType));
            }

            // With both passwords unset the four types must still give four different strings,
            // none of them null.
            Assert.Equal(4, options.Count);
            Assert.DoesNotContain(null, options);
        }

        [Fact]
        public void BackupSetBuilder_MirrorFamilyBecomesMirroredPathAndIsDropped()
        {
            var builder = new BackupSetBuilder(EncryptionHelper.QuickEncrypt("Data Source=127.0.0.1"));
            var lsn = new LSNData(1m, 2m, 3m, 4m);
            var finish = new DateTime(2024, 3, 1);

            // The first call makes an ordinary set; the two after it repeat its arguments with
            // another path and are expected to come back as the shared DefaultValue.
            var first = builder.CreateBackupSet(lsn, new MediaFamilyHeader("m1", 1, 1, @"C:\b\a.bak"), finish, "SRV", "db", "full", "D", 1, 10m);
            var mirror = builder.CreateBackupSet(lsn, new MediaFamilyHeader("m1", 1, 1, @"D:\mirror\a.bak"), finish, "SRV", "db", "full", "D", 1, 10m);
            // A path that differs only in letter case counts as the same file, so this call gives
            // DefaultValue and records no mirror.
            var sameFile = builder.CreateBackupSet(lsn, new MediaFamilyHeader("m1", 1, 1, @"c:\B\A.bak"), finish, "SRV", "db", "full", "D", 1, 10m);
            // A different name, type and number make a new set, which has no mirrored path.
            var nextPosition = builder.CreateBackupSet(lsn, new MediaFamilyHeader("m1", 1, 1, @"C:\b\a.bak"), finish, "SRV", "db", "log", "L", 2, 10m);

            // SqlConnectionString gives back the plain string that the builder received encrypted.
            Assert.Equal("Data Source=127.0.0.1", builder.SqlConnectionString);
            Assert.Equal(@"C:\b\a.bak", first.SourceFile);
            // The first set takes the second family's different path as its MirroredBackupPath.
            Assert.Equal(@"D:\mirror\a.bak", first.MirroredBackupPath);
            Assert.Same(SQLBackupSet.DefaultValue, mirror);
            Assert.Same(SQLBackupSet.DefaultValue, sameFile);
            Assert.NotSame(SQLBackupSet.DefaultValue, nextPosition);
            Assert.Null(nextPosition.MirroredBackupPath);
        }

        [Fact]
        public void ParseDateTimeCulture_ReadsDatesWrittenUnderTheCurrentOrInvariantCulture()
        {
            var expected = new DateTime(2024, 3, 15, 13, 45, 30);
            var saved = Thread.CurrentThread.CurrentCulture;
            try
            {
                // en-US is set so expected.ToString() uses that culture's date format; the parser
                // has to read both that text and the invariant-culture text.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");

                Assert.Equal(expected, ParseDateTimeCulture.Instance.parseDateTimeCulture(expected.ToString()));
                Assert.Equal(expected, ParseDateTimeCulture.Instance.parseDateTimeCulture(expected.ToString(CultureInfo.InvariantCulture)));
                Assert.Throws<FormatException>(() => ParseDateTimeCulture.Instance.parseDateTimeCulture("not a date"));
            }
            finally
            {
                // The saved culture is restored in finally, so the change does not reach other
                // code run later on this thread.
                Thread.CurrentThread.CurrentCulture = saved;
            }
        }
    }
}
