/*
 * Takes the farm's backup-service calls from other servers and passes each one to the
 * OperationManager singleton, which does the work. A dependent operation arrives as bytes and is
 * turned back into a VssOperationConfig before it starts.
 */
using System;
using System.IO;
using Melretro.Pointbackup.Shared.Helpers;
using Melretro.Pointbackup.Shared.Service;
using Melretro.Pointbackup.Shared.Service.Backup.VSS;

namespace Melretro.Pointbackup.Service.Backup
{
    /// <summary>
    /// The IBackupService implementation that BackupServer hosts; the OperationManager does the
    /// work.
    /// </summary>
    public class BackupService : ServiceBase, IBackupService
    {
        public void StartDependentOperation(byte[] operationConfig, string requestingServerName)
        {
            using (var stream = new MemoryStream(operationConfig))
            {
                // The bytes are read with SharedHelper.Convert, the helper the sender used to
                // serialize them; requestingServerName is passed on so the completion notice can
                // go back to it.
                OperationManager.Instance.StartDependentOperation(SharedHelper.Convert<VssOperationConfig>(stream), requestingServerName);
            }
        }

        public void NotifyOperationComplete(Guid operationGuid, string serverName, bool succeeded)
        {
            OperationManager.Instance.NotifyOperationComplete(operationGuid, serverName, succeeded);
        }

        public bool IsOperationRunning(Guid operationGuid)
        {
            return OperationManager.Instance.IsOperationRunning(operationGuid);
        }
    }
}
