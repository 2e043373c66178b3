using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Melretro.Pointbackup.Shared;
using Melretro.Pointbackup.Shared.Service.Backup;
using Melretro.Pointbackup.Shared.VSS;

namespace Melretro.Pointbackup.Service.Backup.VSS.Helpers
{
    /// <summary>
    /// The components of a server that no VSS writer reports, backed up as plain folders: the
    /// machine's certificate store (exported by the engine), its .NET Framework configuration, and
    /// the folders the farm lists for each web application.
    /// </summary>
    internal static class VssNonWriterComponentFactory
    {
        #region Methods

        /// <summary>
        /// The names of the non-writer components of serverName (this server).
        /// </summary>
        internal static IEnumerable<string> GetNonWriterComponentNames(string serverName)
        {
            return new[] { GetCertificateStoreName(serverName), GetNetFrameworkConfigurationName(serverName) }.Concat(GetWebApplicationFolders().Keys);
        }

        /// <summary>
        /// The non-writer component of that name on this server, each of its folders backed up with
        /// everything below it. Throws for a name this server does not know.
        /// </summary>
        internal static VssNonWriterComponent BuildNonWriterComponent(string name, string serverName)
        {
            IList<string> folders;
            string description;
            if (name.Equals(GetCertificateStoreName(serverName), StringComparison.OrdinalIgnoreCase))
            {
                folders = new string[0];
                description = "Certificate store";
            }
            else if (name.Equals(GetNetFrameworkConfigurationName(serverName), StringComparison.OrdinalIgnoreCase))
            {
                folders = new[] { Path.GetDirectoryName(RuntimeEnvironment.SystemConfigurationFile) };
                description = ".NET Framework configuration";
            }
            else if (GetWebApplicationFolders().TryGetValue(name, out folders))
            {
                description = "Web application folders";
            }
            else
            {
                throw new PBException(string.Format("Server {0} has no non-writer component {1}.", serverName, name));
            }

            var component = new VssNonWriterComponent(name, serverName) { Description = description };
            foreach (var folder in folders)
            {
                component.Files.Add(new FileDescription(folder, "*", true));
            }
            return component;
        }

        private static string GetCertificateStoreName(string serverName)
        {
            return string.Format("Certificate_Store_{0}", serverName.ToUpper());
        }

        private static string GetNetFrameworkConfigurationName(string serverName)
        {
            return string.Format("NET_Framework_Configuration_{0}", serverName.ToUpper());
        }

        private static IDictionary<string, IList<string>> GetWebApplicationFolders()
        {
            return SPProtectionProviderManager.GetProtectionProvider(SPProtectionProviderType.LocalSPInVSS).GetWebApplicationFolders();
        }

        #endregion
    }
}
