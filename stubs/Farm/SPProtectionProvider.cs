// Stands in for the SharePoint farm's protection provider (and the SharePoint PowerShell it runs): what the farm knows,
// read from the farm description file whose path is in the environment variable PB_STANDIN_FARM. With no variable
// set, the farm is empty.
//
// <farm>
//   <offlineDatabase id="GUID" name="WSS_Content_Old" serverId="GUID" server="SQL01" />
//   <sqlServer name="SQL01">
//     <connection string="Data Source=127.0.0.1;Integrated Security=true">     content databases by connection
//       <database>WSS_Content</database>
//     </connection>
//   </sqlServer>
//   <serviceApplication name="Managed Metadata Service">                      its backup: these files, written under
//     <file name="Data/mms.dat">TEXT</file>                                   <temp folder>/<application name>/
//   </serviceApplication>
//   <configuration name="SPFarm">TEXT</configuration>                         a farm configuration object
//   <webApplication component="WebApp_SharePoint80">                          a web application's non-writer
//     <folder>/srv/inetpub/wss/VirtualDirectories/80</folder>                 component and its folders here
//   </webApplication>
// </farm>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Melretro.Pointbackup.Shared.SPWrappers.Live;
using Melretro.Pointbackup.Shared.SQL;
using Melretro.Pointbackup.Shared.VSS.ApplicationService;

namespace Melretro.Pointbackup.Shared.Service.Backup
{
    public enum SPProtectionProviderType { LocalSPInVSS }

    public interface ISPProtectionProvider
    {
        IList<LivePBDatabase> GetOfflineDatabases();
        SPRequestResult BackupServiceApplication(string tempDir, List<string> serviceAppNames);
        /// <summary>Each farm configuration object by name, with its configuration text.</summary>
        IDictionary<string, string> GetFarmConfiguration();
        /// <summary>Each web application's non-writer component by name, with its folders on this server.</summary>
        IDictionary<string, IList<string>> GetWebApplicationFolders();
    }

    public static class SPProtectionProviderManager
    {
        private static readonly FarmProtectionProvider LocalProvider = new FarmProtectionProvider();

        /// <summary>
        /// The provider of the local farm; it is the farm's SQL service too.
        /// </summary>
        public static ISPProtectionProvider GetProtectionProvider(SPProtectionProviderType providerType)
        {
            return LocalProvider;
        }
    }

    internal sealed class FarmProtectionProvider : ISPProtectionProvider, ISQLService
    {
        public IList<LivePBDatabase> GetOfflineDatabases()
        {
            return Load().Elements("offlineDatabase").Select(d => new LivePBDatabase((Guid)d.Attribute("id"), (string)d.Attribute("name"),
                new LivePBServer((Guid)d.Attribute("serverId")) { Name = (string)d.Attribute("server") })).ToList();
        }

        public IList<SQLServer> GetSqlServers()
        {
            var servers = new List<SQLServer>();
            foreach (XElement element in Load().Elements("sqlServer"))
            {
                var server = new SQLServer((string)element.Attribute("name"));
                foreach (XElement connection in element.Elements("connection"))
                {
                    server.ContentDBsByConnection[(string)connection.Attribute("string")] = connection.Elements("database").Select(d => d.Value).ToList();
                }
                servers.Add(server);
            }
            return servers;
        }

        /// <summary>
        /// Writes each named application's backup into its own folder under tempDir. An application the farm does not
        /// have, or that could not be written, is a failed component.
        /// </summary>
        public SPRequestResult BackupServiceApplication(string tempDir, List<string> serviceAppNames)
        {
            XElement farm = Load();
            var result = new SPRequestResult();
            foreach (string name in serviceAppNames)
            {
                XElement application = farm.Elements("serviceApplication").FirstOrDefault(a => string.Equals((string)a.Attribute("name"), name, StringComparison.OrdinalIgnoreCase));
                try
                {
                    if (application == null)
                    {
                        throw new InvalidOperationException(string.Format("The farm has no service application '{0}'.", name));
                    }
                    string folder = Path.Combine(tempDir, string.Join("_", name.Split(Path.GetInvalidFileNameChars())));
                    Directory.CreateDirectory(folder);
                    foreach (XElement file in application.Elements("file"))
                    {
                        string path = Path.Combine(folder, (string)file.Attribute("name"));
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        File.WriteAllText(path, file.Value);
                    }
                }
                catch (Exception error)
                {
                    result.FailedComponents[name] = new SPRequestError(name, error.Message);
                }
            }
            result.Status = result.FailedComponents.Count == 0 ? RequestStatus.Success
                          : result.FailedComponents.Count < serviceAppNames.Count ? RequestStatus.AllWarning : RequestStatus.Failed;
            return result;
        }

        public IDictionary<string, string> GetFarmConfiguration()
        {
            return Load().Elements("configuration").ToDictionary(c => (string)c.Attribute("name"), c => c.Value);
        }

        public IDictionary<string, IList<string>> GetWebApplicationFolders()
        {
            return Load().Elements("webApplication").ToDictionary(w => (string)w.Attribute("component"),
                                                                  w => (IList<string>)w.Elements("folder").Select(f => f.Value).ToList());
        }

        private static XElement Load()
        {
            string path = Environment.GetEnvironmentVariable("PB_STANDIN_FARM");
            return string.IsNullOrEmpty(path) ? new XElement("farm") : XDocument.Load(path).Root;
        }
    }
}
