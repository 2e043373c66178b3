using Melretro.Pointbackup.Shared.Helpers;
using Melretro.Pointbackup.Shared.VSS;

namespace Melretro.Pointbackup.Shared.Service.Backup.VSS.WebApp
{
    /// <summary>
    /// How the farm's VSS components are shown and grouped.
    /// </summary>
    public static class VssFarmComponentHelper
    {
        // TEMP until SharedConstants gets them
        private static readonly System.Guid TmpIISConfigWriter = new System.Guid("2a40fd15-dfca-4aa8-a654-1f8c654603f6");
        private static readonly System.Guid TmpIISMetabaseWriter = new System.Guid("59b1f0cf-90ef-465f-9609-6ca8b2938366");
        /// <summary>
        /// The name the console shows for a component: the IIS writers' components are named
        /// after their writer, every other component by its own name.
        /// </summary>
        public static string GetDisplayName(VssComponent component)
        {
            if (component.WriterId == TmpIISConfigWriter)
            {
                return "IIS Configuration";
            }
            if (component.WriterId == TmpIISMetabaseWriter)
            {
                return "IIS Metabase";
            }
            return component.Name;
        }
    }
}
