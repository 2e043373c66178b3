using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Melretro.Pointbackup.Service.Backup.VSS.Helpers
{
    /// <summary>
    /// Volume mount points of this machine, as WMI lists them.
    /// </summary>
    internal static class WmiHelper
    {
        /// <summary>
        /// The mount points that are folders on another volume rather than a volume's root (such as
        /// "D:\Mount\Data\"), as WMI reports them.
        /// </summary>
        internal static IEnumerable<string> GetNoRootMountPoints()
        {
            return WindowsStandIn.Wmi.GetMountPoints().Where(mountPoint => Path.GetPathRoot(mountPoint) != mountPoint).ToList();
        }
    }
}
