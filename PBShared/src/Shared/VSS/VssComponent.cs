using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Melretro.Pointbackup.Shared.VSS.ApplicationService;

namespace Melretro.Pointbackup.Shared.VSS
{
    /// <summary>
    /// A component on one server of the farm that can be backed up, and whether it is selected for
    /// backup. The writer and non-writer kinds derive from it.
    /// </summary>
    [Serializable]
    [KnownType(typeof(VssWriterComponent))]
    [KnownType(typeof(VssNonWriterComponent))]
    [KnownType(typeof(VssAppServiceNonWriterComponent))]
    public abstract class VssComponent
    {
        #region Fields

        private readonly IList<FileDescription> files = new List<FileDescription>();

        #endregion Fields

        #region Constructors

        /// <summary>
        /// A new component gets its own id, and it is selectable for backup and for restore.
        /// </summary>
        protected VssComponent(string name, string serverName)
        {
            Id = Guid.NewGuid();
            Name = name;
            ServerName = serverName;
            SelectableForBackup = true;
            SelectableForRestore = true;
        }

        #endregion Constructors

        #region Properties

        public Guid Id { get; protected set; }

        public string Name { get; private set; }

        public string Description { get; set; }

        public string ServerName { get; set; }

        public VssComponentCategory Category { get; set; }

        public bool Selected { get; set; }

        public bool SelectableForBackup { get; set; }

        public bool SelectableForRestore { get; set; }

        /// <summary>
        /// What the next backup of this component has to be, against the last full backup set.
        /// </summary>
        public FullBackupSet LastFullBackupConfig { get; set; }

        /// <summary>
        /// The folders and files of the component, with their paths expanded.
        /// </summary>
        public IList<FileDescription> Files
        {
            get { return files; }
        }

        public long TotalFileUncompressedBytes { get; set; }

        #endregion Properties
    }
}
