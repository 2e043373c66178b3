using System;
using System.Collections.Generic;
using System.Threading;
using Melretro.Pointbackup.Service.Backup.VSS;
using Melretro.Pointbackup.Service.Backup.VSS.Backup;
using Melretro.Pointbackup.Shared;
using Melretro.Pointbackup.Shared.Service.Backup.VSS;

namespace Melretro.Pointbackup.Service.Backup
{
    /// <summary>
    /// Runs the dependent operations other servers send to this one, and keeps the completion
    /// notices of the dependent operations this server sent, for the backups that wait on them.
    /// </summary>
    internal sealed class OperationManager
    {
        #region Fields

        private static readonly OperationManager instance = new OperationManager();
        private readonly object sync = new object();
        /// <summary>
        /// Completion notices not yet awaited, by operation id and server: whether it succeeded.
        /// </summary>
        private readonly Dictionary<string, bool> notices = new Dictionary<string, bool>();
        private readonly HashSet<Guid> runningOperations = new HashSet<Guid>();

        #endregion

        #region Properties

        internal static OperationManager Instance
        {
            get { return instance; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Runs the dependent operation in the background. When it ends, requestingServerName is told
        /// (before the operation stops counting as running, so that a server that finds it no longer
        /// running already has the notice).
        /// </summary>
        internal void StartDependentOperation(VssOperationConfig remoteConfig, string requestingServerName)
        {
            var config = new InternalVssBackupOperationConfig(remoteConfig);
            lock (sync)
            {
                runningOperations.Add(config.OperationGuid);
            }

            var thread = new Thread(() =>
            {
                var succeeded = false;
                try
                {
                    var operation = new VssBackupOperation(config);
                    operation.Run();
                    succeeded = operation.StatusCode != OperationStatusCode.Failed;
                }
                catch (Exception error)
                {
                    Logger.Instance.Error(string.Format("The dependent operation {0} for server {1} failed.", config.OperationGuid, requestingServerName), error);
                }

                try
                {
                    BackupServer.Instance.CallBackupService(requestingServerName, service => service.NotifyOperationComplete(config.OperationGuid, config.BackupServerName, succeeded));
                }
                catch (Exception error)
                {
                    Logger.Instance.Error(string.Format("Server {0} could not be told of the end of operation {1}.", requestingServerName, config.OperationGuid), error);
                }
                finally
                {
                    lock (sync)
                    {
                        runningOperations.Remove(config.OperationGuid);
                    }
                }
            });
            thread.Name = "Dependent operation " + config.OperationGuid;
            thread.Start();
        }

        internal bool IsOperationRunning(Guid operationGuid)
        {
            lock (sync)
            {
                return runningOperations.Contains(operationGuid);
            }
        }

        /// <summary>
        /// Keeps the notice that serverName ended the dependent operation it ran for this server.
        /// </summary>
        internal void NotifyOperationComplete(Guid operationGuid, string serverName, bool succeeded)
        {
            lock (sync)
            {
                notices[GetNoticeKey(operationGuid, serverName)] = succeeded;
                Monitor.PulseAll(sync);
            }
        }

        /// <summary>
        /// Blocks until serverName reports the end of the dependent operation it runs for the
        /// operation parentOperationGuid, and returns whether it succeeded. After each heartbeat
        /// interval without a notice the server is asked whether it still runs the operation; when
        /// it does not, or cannot be reached, the wait ends as failed.
        /// </summary>
        internal bool WaitForOperationCompleteNotification(Guid parentOperationGuid, Guid operationGuid, string serverName)
        {
            var key = GetNoticeKey(operationGuid, serverName);
            var interval = TimeSpan.FromSeconds(Math.Max(1, BackupServer.Instance.ServiceConfig.HeartbeatInterval));
            bool succeeded;
            while (true)
            {
                lock (sync)
                {
                    if (notices.TryGetValue(key, out succeeded) || Monitor.Wait(sync, interval) && notices.TryGetValue(key, out succeeded))
                    {
                        notices.Remove(key);
                        return succeeded;
                    }
                }

                var running = false;
                try
                {
                    BackupServer.Instance.CallBackupService(serverName, service => running = service.IsOperationRunning(operationGuid));
                }
                catch (Exception error)
                {
                    Logger.Instance.Warn(string.Format("Server {0} could not be asked about operation {1}.", serverName, operationGuid), error);
                }

                if (!running)
                {
                    lock (sync)
                    {
                        succeeded = notices.TryGetValue(key, out succeeded) && succeeded;
                        notices.Remove(key);
                    }
                    Logger.Instance.Debug(string.Format("Operation {0} of server {1} for operation {2} ended; succeeded: {3}.", operationGuid, serverName, parentOperationGuid, succeeded));
                    return succeeded;
                }
            }
        }

        private static string GetNoticeKey(Guid operationGuid, string serverName)
        {
            return operationGuid + "|" + serverName.ToUpperInvariant();
        }

        #endregion
    }
}
