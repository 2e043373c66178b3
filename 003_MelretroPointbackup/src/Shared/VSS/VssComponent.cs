using System;

namespace Melretro.Pointbackup.Shared.VSS
{
    /// <summary>
    /// A component of a VSS writer on one server of the farm, and whether it is selected for
    /// backup.
    /// </summary>
    [Serializable]
    public class VssComponent
    {
        public VssComponent(Guid writerId, string name, string logicalPath, string serverName)
        {
            WriterId = writerId;
            Name = name;
            LogicalPath = logicalPath;
            ServerName = serverName;
        }

        public Guid WriterId { get; private set; }

        public string Name { get; private set; }

        public string LogicalPath { get; private set; }

        public string ServerName { get; private set; }

        public bool Selected { get; set; }
    }
}
