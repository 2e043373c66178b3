using System;
using System.Configuration;
using Melretro.Pointbackup.Shared.Helpers;

namespace Melretro.Pointbackup.Shared.Service
{
    /// <summary>
    /// Settings every service shares: the constructor sets the defaults, the appSettings of the
    /// program's config file override them, and VerifyParamsAreValid resets out-of-range values.
    /// </summary>
    [Serializable]
    public abstract class ServiceConfig
    {
        #region Constants

        private const int DefaultSqlQueryTimeout = 600;
        private const int DefaultManagementServiceTcpPort = 8200;
        private const int DefaultBackupServiceTcpPort = 8201;

        #endregion

        #region Properties

        /// <summary>
        /// Folder, relative to the service, that holds the cached operation statuses.
        /// </summary>
        public string StatusCacheDir { get; set; }

        /// <summary>
        /// Seconds a SQL command may run.
        /// </summary>
        public int SqlQueryTimeout { get; set; }

        public int ManagementServiceTcpPort { get; set; }

        public int BackupServiceTcpPort { get; set; }

        public bool PrevalenceFlushAfterCommand { get; set; }

        /// <summary>
        /// Turns on the debug log.
        /// </summary>
        public bool Debug { get; set; }

        #endregion

        #region Constructors

        protected ServiceConfig()
        {
            SqlQueryTimeout = DefaultSqlQueryTimeout;
            ManagementServiceTcpPort = DefaultManagementServiceTcpPort;
            BackupServiceTcpPort = DefaultBackupServiceTcpPort;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Reads the shared keys. A key that is missing, empty or malformed keeps its current
        /// value. The values are not verified here; the derived class does that after reading
        /// its own keys.
        /// </summary>
        public virtual void ReadValues(Configuration config)
        {
            KeyValueConfigurationCollection appSettings = config.AppSettings.Settings;

            bool debug;
            if (bool.TryParse(appSettings["debug"].GetValueOrNull(), out debug))
            {
                Debug = debug;
            }
            StatusCacheDir = appSettings["statusCacheDir"].GetValueOrNull().ToString(StatusCacheDir);
            SqlQueryTimeout = appSettings["sqlQueryTimeout"].GetValueOrNull().ToInt(SqlQueryTimeout);
            ManagementServiceTcpPort = appSettings["managementServiceTcpPort"].GetValueOrNull().ToInt(ManagementServiceTcpPort);
            BackupServiceTcpPort = appSettings["backupServiceTcpPort"].GetValueOrNull().ToInt(BackupServiceTcpPort);
        }

        /// <summary>
        /// Saves the settings to the config file of the running program.
        /// </summary>
        public abstract void WriteValues();

        /// <summary>
        /// Copies the shared settings into target and returns it.
        /// </summary>
        public ServiceConfig CopyTo(ServiceConfig target)
        {
            target.StatusCacheDir = StatusCacheDir;
            target.SqlQueryTimeout = SqlQueryTimeout;
            target.ManagementServiceTcpPort = ManagementServiceTcpPort;
            target.BackupServiceTcpPort = BackupServiceTcpPort;
            target.PrevalenceFlushAfterCommand = PrevalenceFlushAfterCommand;
            target.Debug = Debug;
            return target;
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Adds the shared keys to appSettings; the caller has removed the old keys and saves.
        /// </summary>
        protected void WriteValues(Configuration config)
        {
            KeyValueConfigurationCollection appSettings = config.AppSettings.Settings;
            appSettings.Add("debug", Debug.ToString());
            if (StatusCacheDir != null)
            {
                appSettings.Add("statusCacheDir", StatusCacheDir);
            }
            appSettings.Add("sqlQueryTimeout", SqlQueryTimeout.ToString());
            appSettings.Add("managementServiceTcpPort", ManagementServiceTcpPort.ToString());
            appSettings.Add("backupServiceTcpPort", BackupServiceTcpPort.ToString());
            appSettings.Add("prevalenceFlushAfterCommand", PrevalenceFlushAfterCommand.ToString());
        }

        /// <summary>
        /// Resets a negative SQL timeout and a port outside 1..65535 to their defaults, logging a
        /// warning for each.
        /// </summary>
        protected virtual void VerifyParamsAreValid()
        {
            if (SqlQueryTimeout < 0)
            {
                Logger.Instance.Warn(string.Format("The SQL query timeout {0} is not valid; {1} is used.", SqlQueryTimeout, DefaultSqlQueryTimeout));
                SqlQueryTimeout = DefaultSqlQueryTimeout;
            }
            if (ManagementServiceTcpPort < 1 || ManagementServiceTcpPort > 65535)
            {
                Logger.Instance.Warn(string.Format("The management service port {0} is not valid; {1} is used.", ManagementServiceTcpPort, DefaultManagementServiceTcpPort));
                ManagementServiceTcpPort = DefaultManagementServiceTcpPort;
            }
            if (BackupServiceTcpPort < 1 || BackupServiceTcpPort > 65535)
            {
                Logger.Instance.Warn(string.Format("The backup service port {0} is not valid; {1} is used.", BackupServiceTcpPort, DefaultBackupServiceTcpPort));
                BackupServiceTcpPort = DefaultBackupServiceTcpPort;
            }
        }

        #endregion
    }
}
