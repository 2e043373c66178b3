using Melretro.Pointbackup.Shared.Helpers;
using Melretro.Pointbackup.Shared.VSS;

namespace Melretro.Pointbackup.Shared.Service.Backup.VSS.WebApp
{
    /// <summary>
    /// How the farm's VSS components are shown and grouped.
    /// </summary>
    public static class VssFarmComponentHelper
    {
        /// <summary>
        /// The name the console shows for a component: the IIS writers' components are named
        /// after their writer, every other component by its own name.
        /// </summary>
        public static string GetDisplayName(VssComponent component)
        {
            var writerComponent = component as VssWriterComponent;
            if (writerComponent != null && writerComponent.WriterId == SharedConstants.WriterIdIISConfigWriter)
            {
                return "IIS Configuration";
            }
            if (writerComponent != null && writerComponent.WriterId == SharedConstants.WriterIdIISMetabaseWriter)
            {
                return "IIS Metabase";
            }
            return component.Name;
        }
    }
}
