/*
 * Status messages for VSS operations, one for each stage: start, submission, progress and end.
 * Each type passes the operation GUID to its base; the start and end types also record a time
 * through a base property, and the progress type holds three immutable byte counts.
 */
using System;
using Melretro.Pointbackup.Shared.Service.Management;
using Melretro.Pointbackup.Shared.Service.Status;
using System.Xml.Serialization;

namespace Melretro.Pointbackup.Shared.Service.Backup.VSS
{
    /// <summary>
    /// Container for whether or not an OperationRequest initiated successfully 
    /// </summary>
    [Serializable]
    public sealed class VssStartOperationStatus : StartOperationStatus
    {
        #region Constructors

        /// <summary>
        /// The directory name goes to the base constructor, and the start time is set afterwards
        /// through the base's StartTime.
        /// </summary>
        public VssStartOperationStatus(Guid operationGuid, DateTime startTime, string backupSetDirectoryName)
            : base(operationGuid, backupSetDirectoryName)
        {
            StartTime = startTime;
        }

        #endregion Constructors
    }

    /// <summary>
    /// Container for whether or not a VssOperationRequest finished executing
    /// </summary>
    [Serializable]
    public sealed class VssSubmitOperationsOperationStatus : SubmitOperationsOperationStatus
    {
        #region Constructors

        /// <summary>
        /// Adds nothing beyond the operation GUID that the base keeps.
        /// </summary>
        public VssSubmitOperationsOperationStatus(Guid operationGuid) : base (operationGuid)
        {
            
        }

        #endregion Constructors
    }

    /// <summary>
    /// Container for the bytes a VssOperationRequest has copied and compressed so far
    /// </summary>
    [Serializable]
    public sealed class VssProgressOperationStatus : ProgressOperationStatus
    {
        /// <summary>
        /// Readonly and set once in the constructor; the three counts are stored as given, with no
        /// check of how they relate to each other.
        /// </summary>
        private readonly long totalUncompressedBytes;
        private readonly long uncompressedBytes;
        private readonly long compressedBytes;

        public long TotalUncompressedBytes
        {
            get { return totalUncompressedBytes; }
        }

        public long UncompressedBytes
        {
            get { return uncompressedBytes; }
        }

        public long CompressedBytes
        {
            get { return compressedBytes; }
        }

        #region Constructors

        public VssProgressOperationStatus(Guid operationGuid, long totalUncompressedBytes, long uncompressedBytes, long compressedBytes)
            : base(operationGuid)
        {
            this.totalUncompressedBytes = totalUncompressedBytes;
            this.uncompressedBytes = uncompressedBytes;
            this.compressedBytes = compressedBytes;
        }

        #endregion Constructors
    }

    /// <summary>
    /// Container for whether or not an VssOperationRequest finished executing
    /// </summary>
    [Serializable]
    public sealed class VssEndOperationStatus : EndOperationStatus
    {        
        #region Constructors

        /// <summary>
        /// The end time comes from the caller, not from the clock at construction.
        /// </summary>
        public VssEndOperationStatus(Guid operationGuid, DateTime endTime) : base (operationGuid)
        {
            EndTime = endTime;
        }

        #endregion Constructors
    }
}
