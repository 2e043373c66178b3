using System;
using System.IO;
using Melretro.Pointbackup.Shared;
using Melretro.Pointbackup.Shared.Helpers;
using Melretro.Pointbackup.Shared.Service.Management;

namespace Melretro.Pointbackup.Service.Backup.VSS
{
    /// <summary>
    /// The backup service's side of the farm's protection: its settings, and the operations it keeps
    /// (one file per operation, "&lt;operation guid&gt;.op" in the Operations folder beside the
    /// service, written with SharedHelper.Convert).
    /// </summary>
    internal sealed class VssSPProtectionProvider
    {
        #region Fields

        private static readonly VssSPProtectionProvider instance = new VssSPProtectionProvider();

        #endregion

        #region Properties

        internal static VssSPProtectionProvider Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// The server whose settings (ServiceConfig) the provider follows.
        /// </summary>
        internal static BackupServer ProviderConfig
        {
            get { return BackupServer.Instance; }
        }

        /// <summary>
        /// The folder the service keeps its operations in.
        /// </summary>
        internal static string OperationsFolder
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Operations"); }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Keeps the operation recreated from an imported backup set (of that service version).
        /// </summary>
        internal void OnOperationConfigImported(OperationConfig operationConfig, Version backupSetAssemblyVersion)
        {
            Directory.CreateDirectory(OperationsFolder);
            System.IO.File.WriteAllBytes(Path.Combine(OperationsFolder, operationConfig.OperationGuid + ".op"), SharedHelper.Convert(operationConfig));
            Logger.Instance.Info(string.Format("Operation {0} imported from backup set {1} (version {2}) in {3}.", operationConfig.OperationGuid,
                                               operationConfig.BackupSetDirectoryName, backupSetAssemblyVersion, operationConfig.RequestBackupSetRoot));
        }

        #endregion
    }
}
