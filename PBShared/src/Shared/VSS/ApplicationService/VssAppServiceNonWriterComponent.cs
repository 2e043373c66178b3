using System;
using System.Collections.Generic;

namespace Melretro.Pointbackup.Shared.VSS.ApplicationService
{
    /// <summary>
    /// A service application of the farm: it is backed up through the farm, and its databases
    /// and other components through VSS.
    /// </summary>
    [Serializable]
    public class VssAppServiceNonWriterComponent : VssNonWriterComponent
    {
        #region Fields

        private readonly IList<VssWriterComponent> databaseComponent = new List<VssWriterComponent>();
        private readonly IList<VssWriterComponent> childComponents = new List<VssWriterComponent>();

        #endregion Fields

        #region Constructors

        public VssAppServiceNonWriterComponent(Guid id, string name, string serverName)
            : base(name, serverName)
        {
        }

        #endregion Constructors

        #region Properties

        public IList<VssWriterComponent> DatabaseComponent
        {
            get { return databaseComponent; }
        }

        public IList<VssWriterComponent> ChildComponents
        {
            get { return childComponents; }
        }

        #endregion Properties
    }
}
