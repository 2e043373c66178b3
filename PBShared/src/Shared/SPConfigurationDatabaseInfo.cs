/*
 * Records a configuration database's version and farm id, fixed at construction, together with a
 * list of content provider servers that grows through AddServer.
 */
using System;
using Melretro.Pointbackup.Shared.SPWrappers.IndexedCollections;
using Melretro.Pointbackup.Shared.SPWrappers.Live;

namespace Melretro.Pointbackup.Shared
{
    [Serializable]
    public class SPConfigurationDatabaseInfo
    {
        private readonly string m_Version;

        private readonly PBSerializedObjectList<LivePBServer> m_ContentProviderServers;

        private readonly Guid m_FarmId;

        public string Version
        {
            get { return m_Version; }
        }

        public Guid FarmId
        {
            get { return m_FarmId; }
        }

        /// <summary>
        /// Version and farm id are stored as given, with no check for null or empty values.
        /// </summary>
        public SPConfigurationDatabaseInfo(string version, Guid farmId)
        {
            m_Version = version;
            m_FarmId = farmId;
            // The list is created here and never replaced, so ContentProviderServers never returns
            // null.
            m_ContentProviderServers = new PBSerializedObjectList<LivePBServer>();
        }

        /// <summary>
        /// Adds to the same list that ContentProviderServers returns, so callers see each added
        /// server through that property.
        /// </summary>
        public void AddServer(LivePBServer server)
        {
            m_ContentProviderServers.Add(server);
        }

        public PBSerializedObjectList<LivePBServer> ContentProviderServers
        {
            get
            {
                return m_ContentProviderServers;
            }
        }

    }

}
