using System;

namespace Melretro.Pointbackup.Shared.VSS
{
    /// <summary>
    /// A component that another component depends on, possibly on another server.
    /// </summary>
    [Serializable]
    public class VssComponentDependency
    {
        public VssComponentDependency(Guid writerId, string componentName, string logicalPath)
        {
            WriterId = writerId;
            ComponentName = componentName;
            LogicalPath = logicalPath;
        }

        public Guid WriterId { get; private set; }

        public string ComponentName { get; private set; }

        public string LogicalPath { get; private set; }
    }
}
