using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Alphaleonis.Win32.Vss;
using Melretro.Pointbackup.Service.Backup.VSS.Helpers;
using Melretro.Pointbackup.Shared;
using Melretro.Pointbackup.Shared.VSS;
using VssComponentType = Melretro.Pointbackup.Shared.VssComponentType;

namespace Melretro.Pointbackup.Service.Backup.VSS.Cache
{
    /// <summary>
    /// The components of this server: every component its VSS writers report, and its non-writer
    /// components. The list is kept for the configured refresh interval. A refresh does not run
    /// while a backup holds BackupWaitHandle, and a backup waits for a refresh in progress.
    /// </summary>
    internal sealed class VssCacheManager
    {
        #region Fields

        private static readonly VssCacheManager instance = new VssCacheManager();
        private readonly object sync = new object();
        private readonly ManualResetEvent backupWaitHandle = new ManualResetEvent(true);
        private IList<VssComponent> components;
        private DateTime refreshedAt;

        #endregion

        #region Properties

        internal static VssCacheManager Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// True while the list is being refreshed.
        /// </summary>
        internal bool IsBusy { get; private set; }

        /// <summary>
        /// Set while neither a refresh nor a backup runs.
        /// </summary>
        internal EventWaitHandle BackupWaitHandle
        {
            get { return backupWaitHandle; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// The components of this server, refreshed from VSS and the farm when the list is older
        /// than the refresh interval.
        /// </summary>
        internal IList<VssComponent> GetVssComponents()
        {
            lock (sync)
            {
                if (components == null || DateTime.UtcNow - refreshedAt > TimeSpan.FromSeconds(BackupServer.Instance.ServiceConfig.VssComponentsRefreshInterval))
                {
                    backupWaitHandle.WaitOne();
                    IsBusy = true;
                    backupWaitHandle.Reset();
                    try
                    {
                        components = ReadComponents();
                        refreshedAt = DateTime.UtcNow;
                    }
                    finally
                    {
                        IsBusy = false;
                        backupWaitHandle.Set();
                    }
                }
                return new List<VssComponent>(components);
            }
        }

        private static IList<VssComponent> ReadComponents()
        {
            var result = new List<VssComponent>();
            using (var vssBackup = VssImplementation.Instance.CreateVssBackupComponents())
            {
                vssBackup.InitializeForBackup(null);
                vssBackup.SetBackupState(true, false, Alphaleonis.Win32.Vss.VssBackupType.Full, false);
                VssUtility.GatherWriterMetadata(vssBackup, new List<Guid>());
                try
                {
                    foreach (var writerMetadata in vssBackup.WriterMetadata)
                    {
                        var isThirdParty = !VssComponentHelper.IsKnownWriter(writerMetadata.WriterId);
                        foreach (var wmComponent in writerMetadata.Components)
                        {
                            var component = VssComponentHelper.BuildVssWriterComponent(writerMetadata.WriterId, wmComponent, wmComponent.ComponentName, Environment.MachineName,
                                                                                       isThirdParty ? VssComponentType.ThirdPartySQL : VssComponentType.Database);
                            component.IsThirdParty = isThirdParty;
                            component.Category = isThirdParty ? VssComponentCategory.ThirdPartySql : VssComponentCategory.Farm;
                            result.Add(component);
                        }
                    }
                }
                finally
                {
                    vssBackup.FreeWriterMetadata();
                }
            }

            result.AddRange(VssNonWriterComponentFactory.GetNonWriterComponentNames(Environment.MachineName)
                                .Select(name => VssNonWriterComponentFactory.BuildNonWriterComponent(name, Environment.MachineName)));
            Logger.Instance.Debug(string.Format("{0} components found on this server.", result.Count));
            return result;
        }

        #endregion
    }
}
