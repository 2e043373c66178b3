using System;
using System.Collections.Generic;
using System.Linq;
using Alphaleonis.Win32.Vss;
using Melretro.Pointbackup.Shared;
using Melretro.Pointbackup.Shared.Helpers;
using Melretro.Pointbackup.Shared.VSS;
using VssComponentType = Melretro.Pointbackup.Shared.VssComponentType;

namespace Melretro.Pointbackup.Service.Backup.VSS.Helpers
{
    /// <summary>
    /// Finds components in a VSS session's writer metadata and backup document, and turns the
    /// writers' components into the service's component model. Names and logical paths compare
    /// case-insensitively, as VSS compares them; a missing logical path equals an empty one.
    /// </summary>
    internal static class VssComponentHelper
    {
        #region Fields

        private static readonly Guid[] KnownWriters =
            {
                SharedConstants.WriterIdSQLWriter, SharedConstants.WriterIdSPVSSWriter, SharedConstants.WriterIdOSearch14Writer, SharedConstants.WriterIdOSearch15Writer,
                SharedConstants.WriterIdSPSearch4Writer, SharedConstants.WriterIdRegistryWriter, SharedConstants.WriterIdIISConfigWriter, SharedConstants.WriterIdIISMetabaseWriter
            };

        #endregion

        #region Methods

        /// <summary>
        /// True for the writers the product knows; the components of any other writer are third-party.
        /// </summary>
        internal static bool IsKnownWriter(Guid writerId)
        {
            return KnownWriters.Contains(writerId);
        }

        /// <summary>
        /// The writers a session needs: those of the selected writer components and of their
        /// dependencies, and those of the forwarded writer dependencies.
        /// </summary>
        internal static IList<Guid> GetEnabledWriters(IList<VssComponent> components, IList<VssComponentDependency> remoteDependencies)
        {
            var writerComponents = components.Where(c => c.Selected).OfType<VssWriterComponent>().ToList();
            return writerComponents.Select(c => c.WriterId)
                .Concat(writerComponents.SelectMany(c => c.Dependencies).Select(d => d.WriterId))
                .Concat(remoteDependencies.OfType<VssWriterComponentDependency>().Select(d => d.WriterId))
                .Distinct().ToList();
        }

        /// <summary>
        /// True when the component, or one of its dependencies, belongs to another server.
        /// </summary>
        internal static bool ComponentHasRemoteDependency(VssWriterComponent component)
        {
            return !IsLocalServer(component.ServerName) || component.Dependencies.Any(d => !IsLocalServer(d.ServerName));
        }

        internal static bool ComponentHasRemoteDependency(VssNonWriterComponent component)
        {
            return !IsLocalServer(component.ServerName) || component.Dependencies.Any(d => !IsLocalServer(d.ServerName));
        }

        internal static bool DoesWriterMetadataExist(IVssBackupComponents vssBackup, Guid writerId)
        {
            return vssBackup.WriterMetadata.Any(w => w.WriterId == writerId);
        }

        internal static bool DoesWMComponentExist(IVssBackupComponents vssBackup, Guid writerId, string name, string logicalPath)
        {
            return vssBackup.WriterMetadata.Where(w => w.WriterId == writerId).SelectMany(w => w.Components).Any(c => IsComponent(c.ComponentName, c.LogicalPath, name, logicalPath));
        }

        /// <summary>
        /// The writer's description of the component; writerInstanceId is the writer instance that
        /// reported it. Throws when no writer reports it.
        /// </summary>
        internal static IVssWMComponent FindWMComponent(IVssBackupComponents vssBackup, Guid writerId, string name, string logicalPath, out Guid writerInstanceId)
        {
            foreach (var writerMetadata in vssBackup.WriterMetadata.Where(w => w.WriterId == writerId))
            {
                var component = writerMetadata.Components.FirstOrDefault(c => IsComponent(c.ComponentName, c.LogicalPath, name, logicalPath));
                if (component != null)
                {
                    writerInstanceId = writerMetadata.InstanceId;
                    return component;
                }
            }
            throw new PBException(string.Format("Writer {0} reports no component {1} with logical path '{2}'.", writerId, name, logicalPath));
        }

        /// <summary>
        /// The component as the session's backup document holds it. Throws when it was not added.
        /// </summary>
        internal static IVssComponent FindVssComponent(IVssBackupComponents vssBackup, Guid writerId, string name)
        {
            var component = vssBackup.WriterComponents.Where(w => w.WriterId == writerId).SelectMany(w => w.Components)
                .FirstOrDefault(c => string.Equals(c.ComponentName, name, StringComparison.OrdinalIgnoreCase));
            if (component == null)
            {
                throw new PBException(string.Format("Component {0} of writer {1} is not in the backup.", name, writerId));
            }
            return component;
        }

        /// <summary>
        /// The component the writer describes, with its files (paths expanded) and its dependencies,
        /// which are taken to be on the same server.
        /// </summary>
        internal static VssWriterComponent BuildVssWriterComponent(Guid writerId, IVssWMComponent wmComponent, string name, string serverName, VssComponentType componentType)
        {
            var component = new VssWriterComponent(writerId, name, wmComponent.LogicalPath, serverName)
                                {
                                    Description = wmComponent.Caption,
                                    ComponentType = componentType
                                };
            foreach (var file in wmComponent.Files)
            {
                component.Files.Add(new FileDescription(Environment.ExpandEnvironmentVariables(file.Path), file.FileSpecification, file.IsRecursive));
            }
            foreach (var dependency in wmComponent.Dependencies)
            {
                component.Dependencies.Add(new VssWriterComponentDependency(dependency.WriterId, dependency.ComponentName, dependency.LogicalPath, serverName));
            }
            return component;
        }

        private static bool IsLocalServer(string serverName)
        {
            return string.Equals(serverName, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsComponent(string componentName, string componentLogicalPath, string name, string logicalPath)
        {
            return string.Equals(componentName, name, StringComparison.OrdinalIgnoreCase)
                   && string.Equals(componentLogicalPath ?? string.Empty, logicalPath ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        #endregion
    }
}
