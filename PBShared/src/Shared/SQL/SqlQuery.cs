using System;
using System.Data.SqlClient;
using Melretro.Pointbackup.Shared.Helpers;

namespace Melretro.Pointbackup.Shared.SQL
{
    /// <summary>
    /// Runs one statement on its own connection and reads the rows forward. Connection and
    /// statement failures, SqlException among them, reach the caller unchanged. Dispose closes
    /// the reader and the connection.
    /// </summary>
    public sealed class SqlQuery : IDisposable
    {
        #region Fields

        private readonly SqlConnection _Connection;
        private readonly SqlCommand _Command;
        private readonly SqlDataReader _Reader;

        #endregion

        #region Constructors

        public SqlQuery(ISqlConnectionDataProvider sqlCredentials, string sqlQuery)
        {
            _Connection = SharedHelper.CreateSQLConnection(sqlCredentials.EncryptedSqlConnection);
            try
            {
                _Command = new SqlCommand(sqlQuery, _Connection);
                _Reader = _Command.ExecuteReader();
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Moves to the next row; false when there is none.
        /// </summary>
        public bool Read()
        {
            return _Reader.Read();
        }

        /// <summary>
        /// The value of the column at the ordinal in the current row.
        /// </summary>
        public object this[int ordinal]
        {
            get { return _Reader[ordinal]; }
        }

        /// <summary>
        /// The value of the named column in the current row, converted to T; NULL gives
        /// default(T).
        /// </summary>
        public T GetValue<T>(string column)
        {
            object value = _Reader[column];
            if (value == null || value is DBNull)
            {
                return default(T);
            }
            if (value is T)
            {
                return (T)value;
            }
            return (T)Convert.ChangeType(value, typeof(T));
        }

        public void Dispose()
        {
            if (_Reader != null)
            {
                _Reader.Dispose();
            }
            if (_Command != null)
            {
                _Command.Dispose();
            }
            _Connection.Dispose();
        }

        #endregion
    }
}
