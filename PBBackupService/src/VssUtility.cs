using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Alphaleonis.Win32.Vss;
using Melretro.Pointbackup.Shared;

namespace Melretro.Pointbackup.Service.Backup.VSS
{
    /// <summary>
    /// The VSS calls that wait on writers, each bounded by the configured VSS timeout
    /// (vssTimeoutInSeconds): a call that does not end in time fails the backup.
    /// </summary>
    internal static class VssUtility
    {
        #region Methods

        /// <summary>
        /// Gathers the metadata of the given writers, or of every writer when none is given.
        /// </summary>
        internal static void GatherWriterMetadata(IVssBackupComponents vssBackup, IList<Guid> writerIds)
        {
            if (writerIds != null && writerIds.Count > 0)
            {
                vssBackup.EnableWriterClasses(writerIds.ToArray());
            }
            Run("GatherWriterMetadata", vssBackup.GatherWriterMetadata);
        }

        internal static void PrepareForBackup(IVssBackupComponents vssBackup)
        {
            Run("PrepareForBackup", vssBackup.PrepareForBackup);
        }

        internal static void DoSnapshotSet(IVssBackupComponents vssBackup)
        {
            Run("DoSnapshotSet", vssBackup.DoSnapshotSet);
        }

        internal static void GatherWriterStatus(IVssBackupComponents vssBackup)
        {
            Run("GatherWriterStatus", vssBackup.GatherWriterStatus);
        }

        private static void Run(string name, Action call)
        {
            Logger.Instance.Verbose(string.Format("VSS: {0}", name));
            var task = Task.Run(call);
            if (!((IAsyncResult)task).AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(BackupServer.Instance.ServiceConfig.VssTimeoutInSeconds)))
            {
                throw new PBException(string.Format("The VSS call {0} did not end within {1} seconds.", name, BackupServer.Instance.ServiceConfig.VssTimeoutInSeconds));
            }
            task.GetAwaiter().GetResult();
        }

        #endregion
    }
}
