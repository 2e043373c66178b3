/*
 * Defines the abstract status reports of an operation, each tied to its operation by id. A start
 * report carries the backup set folder and the start time, and an end report carries the end time.
 * The submit and progress reports add nothing at this level.
 */
using System;

namespace Melretro.Pointbackup.Shared.Service.Status
{
    /// <summary>
    /// A status report of one operation, sent by a service while the operation runs.
    /// </summary>
    [Serializable]
    public abstract class OperationStatus
    {
        protected OperationStatus(Guid operationGuid)
        {
            OperationGuid = operationGuid;
        }

        public Guid OperationGuid { get; private set; }
    }

    [Serializable]
    public abstract class StartOperationStatus : OperationStatus
    {
        protected StartOperationStatus(Guid operationGuid, string backupSetDirectoryName)
            : base(operationGuid)
        {
            BackupSetDirectoryName = backupSetDirectoryName;
        }

        public string BackupSetDirectoryName { get; private set; }

        /// <summary>
        /// Only derived statuses can set this. Until one does, it holds DateTime.MinValue.
        /// </summary>
        public DateTime StartTime { get; protected set; }
    }

    [Serializable]
    public abstract class SubmitOperationsOperationStatus : OperationStatus
    {
        protected SubmitOperationsOperationStatus(Guid operationGuid)
            : base(operationGuid)
        {
        }
    }

    [Serializable]
    public abstract class ProgressOperationStatus : OperationStatus
    {
        protected ProgressOperationStatus(Guid operationGuid)
            : base(operationGuid)
        {
        }
    }

    [Serializable]
    public abstract class EndOperationStatus : OperationStatus
    {
        protected EndOperationStatus(Guid operationGuid)
            : base(operationGuid)
        {
        }

        /// <summary>
        /// As with StartTime, only a derived status sets this, and it reads DateTime.MinValue until
        /// then.
        /// </summary>
        public DateTime EndTime { get; protected set; }
    }
}
