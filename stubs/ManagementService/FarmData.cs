// Stands in for the management service (a separate server that is not part of this code): what it
// knows of the farms, read from the farm data file on every question.
//
// <farmData>
//   <localAdmin>CORP\spadmin</localAdmin>                      administrators of the management server
//   <farm id="GUID" moss="true">                               moss: server edition (default false)
//     <farmAdmin>CORP\spadmin</farmAdmin>
//     <webApplication id="GUID" name="SharePoint - 80">
//       <fullControl>CORP\alice</fullControl>                  users with a full control policy
//     </webApplication>
//     <database name="WSS_Content" size="BYTES" />
//   </farm>
// </farmData>
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Stubs.ManagementService
{
    public static class FarmData
    {
        public static bool IsLocalAdmin(string username)
        {
            return ContainsUser(Load().Elements("localAdmin"), username);
        }

        public static bool IsFarmAdmin(Guid farmId, string username)
        {
            XElement farm = GetFarm(farmId);
            return farm != null && ContainsUser(farm.Elements("farmAdmin"), username);
        }

        public static bool HasFullControlPolicy(Guid farmId, Guid webAppId, string username)
        {
            XElement farm = GetFarm(farmId);
            return farm != null && ContainsUser(farm.Elements("webApplication")
                                                    .Where(w => (Guid)w.Attribute("id") == webAppId)
                                                    .SelectMany(w => w.Elements("fullControl")), username);
        }

        public static bool IsMoss(Guid farmId)
        {
            XElement farm = GetFarm(farmId);
            return farm != null && ((bool?)farm.Attribute("moss") ?? false);
        }

        /// <summary>
        /// Size of each of the farm's databases, by name (names compare case-insensitively).
        /// </summary>
        public static Dictionary<string, long> GetDatabaseSizes(Guid farmId)
        {
            Dictionary<string, long> sizes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            XElement farm = GetFarm(farmId);
            if (farm != null)
            {
                foreach (XElement database in farm.Elements("database"))
                {
                    sizes[(string)database.Attribute("name")] = (long)database.Attribute("size");
                }
            }
            return sizes;
        }

        private static XElement Load()
        {
            return XDocument.Load(ManagementServiceHost.FarmDataFile).Root;
        }

        private static XElement GetFarm(Guid farmId)
        {
            return Load().Elements("farm").FirstOrDefault(f => (Guid)f.Attribute("id") == farmId);
        }

        /// <summary>
        /// Account names compare case-insensitively, as Windows does.
        /// </summary>
        private static bool ContainsUser(IEnumerable<XElement> users, string username)
        {
            return users.Any(u => string.Equals(u.Value.Trim(), username, StringComparison.OrdinalIgnoreCase));
        }
    }
}
