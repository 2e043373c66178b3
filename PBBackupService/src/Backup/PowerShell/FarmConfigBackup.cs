using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Melretro.IO;
using Melretro.Pointbackup.Shared;
using Melretro.Pointbackup.Shared.Service.Backup;

namespace Melretro.Pointbackup.Service.Backup.VSS.Backup.PowerShell
{
    /// <summary>
    /// Backs up the farm's configuration objects on a thread of its own while the components are
    /// copied: each object the farm gives goes into &lt;set&gt;\SPBFarmConfiguration\&lt;name&gt;.pbfc,
    /// its configuration text gzip-compressed (the set's readers hand .pbfc files out as they are).
    /// </summary>
    internal sealed class FarmConfigBackup
    {
        #region Constants

        private const string FarmConfigurationFolder = "SPBFarmConfiguration";

        #endregion

        #region Fields

        private readonly InternalVssBackupOperationConfig operationConfig;
        private readonly IList<OperationMessage> operationMessages;
        private volatile bool stopRequested;
        private volatile bool stopped;

        #endregion

        #region Constructors

        internal FarmConfigBackup(InternalVssBackupOperationConfig operationConfig, IList<OperationMessage> operationMessages)
        {
            this.operationConfig = operationConfig;
            this.operationMessages = operationMessages;
        }

        #endregion

        #region Properties

        /// <summary>
        /// True once the thread has ended, or SetStopped gave up on it.
        /// </summary>
        internal bool Stopped
        {
            get { return stopped; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// The thread's body. A failure becomes a warning of the operation; the components' backup
        /// goes on.
        /// </summary>
        internal void WriteFarmConfigurationData()
        {
            try
            {
                var folder = Path.Combine(operationConfig.BackupSetDirectory, FarmConfigurationFolder);
                var configuration = SPProtectionProviderManager.GetProtectionProvider(SPProtectionProviderType.LocalSPInVSS).GetFarmConfiguration();
                using (var storageSession = StorageSessionFactory.InitializeStorageSession(operationConfig.StorageOptions, false))
                {
                    storageSession.CreateDirectory(folder);
                    foreach (var configurationObject in configuration)
                    {
                        if (stopRequested)
                        {
                            Logger.Instance.Warn("The farm configuration backup was stopped before every object was written.");
                            break;
                        }

                        var fileName = string.Join("_", configurationObject.Key.Split(Path.GetInvalidFileNameChars())) + ".pbfc";
                        using (var writeStream = storageSession.ConstructWriteStream(Path.Combine(folder, fileName), false))
                        using (var compressedStream = new GZipStream(writeStream, CompressionMode.Compress))
                        {
                            var data = Encoding.UTF8.GetBytes(configurationObject.Value);
                            compressedStream.Write(data, 0, data.Length);
                        }
                        Logger.Instance.Debug(string.Format("Farm configuration object {0} written to {1}.", configurationObject.Key, fileName));
                    }
                }
            }
            catch (Exception error)
            {
                var message = string.Format("The farm configuration could not be backed up: {0}", error.Message);
                Logger.Instance.Warn(message, error);
                operationMessages.Add(new OperationMessage(OperationMessageCode.Default, message, OperationMessageLevel.Warning));
            }
            finally
            {
                stopped = true;
            }
        }

        /// <summary>
        /// Asks the thread to end after the object it is writing.
        /// </summary>
        internal void Stop()
        {
            stopRequested = true;
        }

        /// <summary>
        /// Marks the backup as ended without waiting for the thread any longer.
        /// </summary>
        internal void SetStopped()
        {
            stopped = true;
        }

        #endregion
    }
}
