using System;
using System.Runtime.Serialization;

namespace Melretro.Pointbackup.Shared.VSS
{
    /// <summary>
    /// A component that another component depends on, possibly on another server.
    /// </summary>
    [Serializable]
    [KnownType(typeof(VssWriterComponentDependency))]
    [KnownType(typeof(VssNonWriterComponentDependency))]
    public abstract class VssComponentDependency
    {
        protected VssComponentDependency(string name, string serverName)
        {
            Name = name;
            ServerName = serverName;
        }

        public string Name { get; private set; }

        public string ServerName { get; private set; }

        /// <summary>
        /// The parent component's last full backup settings, which the dependency takes over.
        /// </summary>
        public FullBackupSet LastFullBackupConfig { get; set; }
    }

    /// <summary>
    /// A dependency on a component of a VSS writer.
    /// </summary>
    [Serializable]
    public class VssWriterComponentDependency : VssComponentDependency
    {
        public VssWriterComponentDependency(Guid writerId, string name, string logicalPath, string serverName)
            : base(name, serverName)
        {
            WriterId = writerId;
            LogicalPath = logicalPath;
        }

        public Guid WriterId { get; private set; }

        public string LogicalPath { get; set; }
    }

    /// <summary>
    /// A dependency on a non-writer component.
    /// </summary>
    [Serializable]
    public class VssNonWriterComponentDependency : VssComponentDependency
    {
        public VssNonWriterComponentDependency(string name, string serverName)
            : base(name, serverName)
        {
        }
    }
}
