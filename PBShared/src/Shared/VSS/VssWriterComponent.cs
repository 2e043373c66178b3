using System;
using System.Collections.Generic;

namespace Melretro.Pointbackup.Shared.VSS
{
    /// <summary>
    /// A component of a VSS writer, found by the writer id and the logical path.
    /// </summary>
    [Serializable]
    public class VssWriterComponent : VssComponent
    {
        #region Fields

        private readonly IList<VssWriterComponentDependency> dependencies = new List<VssWriterComponentDependency>();
        private readonly IList<PartialFileInfo> partialFiles = new List<PartialFileInfo>();

        #endregion Fields

        #region Constructors

        public VssWriterComponent(Guid writerId, string name, string logicalPath, string serverName)
            : base(name, serverName)
        {
            WriterId = writerId;
            LogicalPath = logicalPath;
        }

        #endregion Constructors

        #region Properties

        public Guid WriterId { get; private set; }

        public string LogicalPath { get; set; }

        public VssComponentType ComponentType { get; set; }

        /// <summary>
        /// Whether the component belongs to a writer that is not one of the farm's known writers.
        /// </summary>
        public bool IsThirdParty { get; set; }

        public IList<VssWriterComponentDependency> Dependencies
        {
            get { return dependencies; }
        }

        /// <summary>
        /// The writer's backup stamp of this backup; a differential passes it on as the previous
        /// stamp.
        /// </summary>
        public string BackupStamp { get; set; }

        public IList<PartialFileInfo> PartialFiles
        {
            get { return partialFiles; }
        }

        /// <summary>
        /// The database's differential base LSN, once read.
        /// </summary>
        public decimal? Lsn { get; set; }

        #endregion Properties
    }
}
