// Stands in for the Windows Volume Shadow Copy Service API as the AlphaVSS library publishes it: the types and
// members that the backup service calls. VssBackupComponents.cs holds the working session behind them.
using System;
using System.Collections.Generic;

namespace Alphaleonis.Win32.Vss
{
    public enum VssSnapshotContext { AppRollback }

    public enum VssBackupType { Full, Differential, Copy }

    public enum VssComponentType { Undefined, Database, FileGroup }

    public enum VssVolumeSnapshotAttributes { ExposedLocally }

    public enum VssProviderType { System, Software, Hardware }

    /// <summary>
    /// Creates the requester sessions (see VssUtils.LoadImplementation).
    /// </summary>
    public interface IVssImplementation
    {
        IVssBackupComponents CreateVssBackupComponents();
    }

    /// <summary>
    /// One backup session with the writers of this machine: components, snapshot set and the backup documents.
    /// </summary>
    public interface IVssBackupComponents : IDisposable
    {
        void InitializeForBackup(string backupComponentsXml);
        void SetContext(VssSnapshotContext context);
        void SetBackupState(bool selectComponents, bool backupBootableSystemState, VssBackupType backupType, bool partialFileSupport);
        void EnableWriterClasses(Guid[] writerClassIds);
        void GatherWriterMetadata();
        void GatherWriterStatus();
        void FreeWriterMetadata();
        IList<IVssExamineWriterMetadata> WriterMetadata { get; }
        IList<IVssWriterComponents> WriterComponents { get; }
        void AddComponent(Guid instanceId, Guid writerId, VssComponentType componentType, string logicalPath, string componentName);
        void SetPreviousBackupStamp(Guid writerId, VssComponentType componentType, string logicalPath, string componentName, string previousBackupStamp);
        void SetBackupSucceeded(Guid instanceId, Guid writerId, VssComponentType componentType, string logicalPath, string componentName, bool succeeded);
        bool IsVolumeSupported(string volumeName);
        IEnumerable<VssProviderProperties> QueryProviders();
        Guid StartSnapshotSet();
        Guid AddToSnapshotSet(string volumeName, Guid providerId);
        void PrepareForBackup();
        void DoSnapshotSet();
        string ExposeSnapshot(Guid snapshotId, string pathFromRoot, VssVolumeSnapshotAttributes attributes, string expose);
        void UnexposeSnapshot(Guid snapshotId);
        int DeleteSnapshotSet(Guid snapshotSetId, bool forceDelete);
        string SaveAsXml();
        void BackupComplete();
        void AbortBackup();
    }

    /// <summary>
    /// What a writer reports of itself: its components.
    /// </summary>
    public interface IVssExamineWriterMetadata : IDisposable
    {
        Guid WriterId { get; }
        Guid InstanceId { get; }
        IList<IVssWMComponent> Components { get; }
        string SaveAsXml();
    }

    /// <summary>
    /// A component as its writer describes it.
    /// </summary>
    public interface IVssWMComponent : IDisposable
    {
        VssComponentType Type { get; }
        string LogicalPath { get; }
        string ComponentName { get; }
        string Caption { get; }
        IList<VssWMFileDescriptor> Files { get; }
        IList<VssWMDependency> Dependencies { get; }
    }

    /// <summary>
    /// The components of one writer that the session selected.
    /// </summary>
    public interface IVssWriterComponents
    {
        Guid WriterId { get; }
        Guid InstanceId { get; }
        IList<IVssComponent> Components { get; }
    }

    /// <summary>
    /// A selected component with what its writer set for this backup.
    /// </summary>
    public interface IVssComponent : IDisposable
    {
        string LogicalPath { get; }
        string ComponentName { get; }
        string BackupStamp { get; }
        IList<VssPartialFileInfo> PartialFiles { get; }
    }

    public sealed class VssWMFileDescriptor
    {
        public string Path { get; internal set; }
        public string FileSpecification { get; internal set; }
        public bool IsRecursive { get; internal set; }
    }

    public sealed class VssWMDependency
    {
        public Guid WriterId { get; internal set; }
        public string LogicalPath { get; internal set; }
        public string ComponentName { get; internal set; }
    }

    /// <summary>
    /// Part of a file that a differential backs up: Range is "offset:length[,offset:length...]" in bytes.
    /// </summary>
    public sealed class VssPartialFileInfo
    {
        public string Path { get; internal set; }
        public string FileName { get; internal set; }
        public string Range { get; internal set; }
        public string Metadata { get; internal set; }
    }

    public sealed class VssProviderProperties
    {
        public Guid ProviderId { get; internal set; }
        public VssProviderType ProviderType { get; internal set; }
    }
}
