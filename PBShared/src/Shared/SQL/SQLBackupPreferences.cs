using System;

namespace Melretro.Pointbackup.Shared.SQL
{
    /// <summary>
    /// The passwords the user gave for reading protected SQL Server backup files.
    /// </summary>
    [Serializable]
    public class SQLBackupPreferences
    {
        #region Properties

        /// <summary>
        /// The password of the backup sets (RESTORE ... WITH PASSWORD).
        /// </summary>
        public string BackupSetPassword { get; set; }

        /// <summary>
        /// The password of the media set (RESTORE ... WITH MEDIAPASSWORD).
        /// </summary>
        public string MediaPassword { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// The RESTORE WITH options for a password type: bit 1 adds PASSWORD, bit 2 adds
        /// MEDIAPASSWORD, always last. Type 0 gives an empty string, never null; a missing
        /// password is sent as an empty one, so types 1, 2 and 3 always give different text.
        /// </summary>
        public string BuildBackupSetSecurityParams(int passwordType)
        {
            string result = string.Empty;
            if ((passwordType & 1) != 0)
            {
                result = "PASSWORD = " + ToLiteral(BackupSetPassword);
            }
            if ((passwordType & 2) != 0)
            {
                result += (result.Length == 0 ? string.Empty : ", ") + "MEDIAPASSWORD = " + ToLiteral(MediaPassword);
            }
            return result;
        }

        /// <summary>
        /// The value as an escaped Unicode literal; null as an empty one.
        /// </summary>
        internal static string ToLiteral(string value)
        {
            return "N'" + (value ?? string.Empty).Replace("'", "''") + "'";
        }

        #endregion
    }
}
