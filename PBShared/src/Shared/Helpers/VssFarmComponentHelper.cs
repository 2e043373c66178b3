using System;
using Melretro.Pointbackup.Shared.VSS;

namespace Melretro.Pointbackup.Shared.Helpers
{
    /// <summary>
    /// Which components a full farm restore and a search restore need. The backup engine asks
    /// these questions; the console's display names are in Service.Backup.VSS.WebApp.
    /// </summary>
    public static class VssFarmComponentHelper
    {
        /// <summary>
        /// A component of the SharePoint Services Writer.
        /// </summary>
        public static bool IsSPVssWriterComponent(VssComponent component)
        {
            return HasWriter(component, SharedConstants.WriterIdSPVSSWriter);
        }

        /// <summary>
        /// A component that a full farm restore needs: a SharePoint Services Writer component
        /// that does not belong to a service application.
        /// </summary>
        public static bool IsFullFarmComponent(VssComponent component)
        {
            return IsSPVssWriterComponent(component) && component.Category != VssComponentCategory.ApplicationService;
        }

        /// <summary>
        /// A component of one of the search writers (OSearch14, OSearch15, SPSearch4).
        /// </summary>
        public static bool IsSearchComponent(VssComponent component)
        {
            return HasWriter(component, SharedConstants.WriterIdOSearch14Writer)
                || HasWriter(component, SharedConstants.WriterIdOSearch15Writer)
                || HasWriter(component, SharedConstants.WriterIdSPSearch4Writer);
        }

        private static bool HasWriter(VssComponent component, Guid writerId)
        {
            var writerComponent = component as VssWriterComponent;
            return writerComponent != null && writerComponent.WriterId == writerId;
        }
    }
}
