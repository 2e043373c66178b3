using System;
using Melretro.Pointbackup.Shared.SPWrappers.IndexedCollections;

namespace Melretro.Pointbackup.Shared.SPWrappers.Live
{
    /// <summary>
    /// A web application of the live farm with its site collections, as shown in a selection
    /// tree.
    /// </summary>
    [Serializable]
    public class LivePBWebApplication : PBSerializedObject
    {
        private readonly PBSerializedObjectList<LivePBSite> _Sites = new PBSerializedObjectList<LivePBSite>();

        public LivePBWebApplication(Guid id)
            : base(id)
        {
        }

        /// <summary>
        /// True when the whole web application is selected; null when only part of it is.
        /// </summary>
        public bool? Selected { get; set; }

        public PBSerializedObjectList<LivePBSite> Sites
        {
            get { return _Sites; }
        }
    }
}
