using System;
using Melretro.Pointbackup.Shared.SPWrappers.IndexedCollections;
using UpgradeObjects.Lightweight;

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
        /// Copies a selection tree of the earlier release, handed over by the upgrade helper, with
        /// its site collections, webs, lists and selection.
        /// </summary>
        public LivePBWebApplication(UpgradePBWebApplication upgradeWebApplication)
            : this(upgradeWebApplication.Id)
        {
            Selected = upgradeWebApplication.Selected;
            foreach (UpgradePBSite upgradeSite in upgradeWebApplication.Sites)
                _Sites.Add(new LivePBSite(upgradeSite));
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
