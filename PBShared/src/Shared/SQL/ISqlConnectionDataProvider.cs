namespace Melretro.Pointbackup.Shared.SQL
{
    /// <summary>
    /// What a SQL Server helper needs to reach an instance.
    /// </summary>
    public interface ISqlConnectionDataProvider
    {
        /// <summary>
        /// The connection string, encrypted with EncryptionHelper.QuickEncrypt.
        /// </summary>
        string EncryptedSqlConnection { get; }

        /// <summary>
        /// The instance name as the farm knows it; also the client alias name looked up under
        /// SOFTWARE\Microsoft\MSSQLServer\Client\ConnectTo.
        /// </summary>
        string SqlInstanceName { get; }
    }
}
