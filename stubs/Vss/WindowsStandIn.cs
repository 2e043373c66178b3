// Stands in for WMI's list of volume mount points (Win32_MountPoint) and for the Win32 call
// GetVolumeNameForVolumeMountPoint, both answered from the machine description (see MachineDescription.cs).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace WindowsStandIn
{
    public static class Wmi
    {
        /// <summary>
        /// Every mount point of every volume, each ending with a separator as WMI reports them.
        /// </summary>
        public static IEnumerable<string> GetMountPoints()
        {
            return MachineDescription.Load().Elements("volume").SelectMany(v => v.Elements("mountPoint"))
                .Select(m => m.Value.EndsWith("/") || m.Value.EndsWith("\\") ? m.Value : m.Value + "/").ToList();
        }
    }

    public static class Volumes
    {
        /// <summary>
        /// The volume name ("\\?\Volume{GUID}\") of the volume mounted at this folder (a volume name gives itself). A
        /// folder that is no mount point fails, as the Win32 call does.
        /// </summary>
        public static string GetVolumeNameForVolumeMountPoint(string mountPoint)
        {
            XElement volume = MachineDescription.FindVolume(MachineDescription.Load(), mountPoint);
            if (volume == null)
            {
                throw new IOException(string.Format("'{0}' is not a volume mount point.", mountPoint));
            }
            return (string)volume.Attribute("name");
        }
    }
}
