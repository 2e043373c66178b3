using System;
using System.ServiceModel;
using Melretro.Pointbackup.Shared.Service;

namespace Melretro.Pointbackup.Service.Backup
{
    /// <summary>
    /// What the backup services of a farm ask of each other while a VSS backup spans servers: the
    /// requesting server hands each other server its dependent operation, and that server reports
    /// the operation's end back.
    /// </summary>
    [ServiceContract]
    public interface IBackupService : IServiceBase
    {
        /// <summary>
        /// Starts the dependent operation (a VssOperationConfig serialized with SharedHelper.Convert)
        /// in the background; requestingServerName receives its completion notice.
        /// </summary>
        [OperationContract]
        void StartDependentOperation(byte[] operationConfig, string requestingServerName);

        /// <summary>
        /// The dependent operation that serverName ran for this server has ended.
        /// </summary>
        [OperationContract]
        void NotifyOperationComplete(Guid operationGuid, string serverName, bool succeeded);

        /// <summary>
        /// Whether this server still runs the dependent operation.
        /// </summary>
        [OperationContract]
        bool IsOperationRunning(Guid operationGuid);
    }
}
