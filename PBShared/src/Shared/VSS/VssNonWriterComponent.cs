using System;
using System.Collections.Generic;

namespace Melretro.Pointbackup.Shared.VSS
{
    /// <summary>
    /// A component that no VSS writer reports: folders and files copied from the snapshot.
    /// </summary>
    [Serializable]
    public class VssNonWriterComponent : VssComponent
    {
        #region Fields

        private readonly IList<VssNonWriterComponentDependency> dependencies = new List<VssNonWriterComponentDependency>();
        private readonly IDictionary<string, DateTime> fileLastWriteTimes = new Dictionary<string, DateTime>();

        #endregion Fields

        #region Constructors

        public VssNonWriterComponent(string name, string serverName)
            : base(name, serverName)
        {
        }

        #endregion Constructors

        #region Properties

        public IList<VssNonWriterComponentDependency> Dependencies
        {
            get { return dependencies; }
        }

        /// <summary>
        /// The UTC last write time of each file of a full backup, by its original path; a
        /// differential copies the files whose time differs.
        /// </summary>
        public IDictionary<string, DateTime> FileLastWriteTimes
        {
            get { return fileLastWriteTimes; }
        }

        #endregion Properties
    }
}
