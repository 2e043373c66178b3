using System;
using UpgradeObjects.Lightweight;

namespace Melretro.Pointbackup.Shared.SPWrappers.Live
{
    /// <summary>
    /// A site collection of the live farm, as shown in a selection tree.
    /// </summary>
    [Serializable]
    public class LivePBSite : PBSerializedObject
    {
        public LivePBSite(Guid id, bool selectedAllowed, LivePBWeb rootWeb)
            : base(id)
        {
            SelectedAllowed = selectedAllowed;
            RootWeb = rootWeb;
        }

        /// <summary>
        /// Copies a site collection of an upgraded selection tree with its root web.
        /// </summary>
        internal LivePBSite(UpgradePBSite upgradeSite)
            : this(upgradeSite.Id, upgradeSite.SelectedAllowed, new LivePBWeb(upgradeSite.RootWeb))
        {
            Selected = upgradeSite.Selected;
        }

        /// <summary>
        /// True when the whole site collection is selected; null when only part of it is.
        /// </summary>
        public bool? Selected { get; set; }

        /// <summary>
        /// Whether the current user has the rights to select the whole site collection.
        /// </summary>
        public bool SelectedAllowed { get; private set; }

        public LivePBWeb RootWeb { get; private set; }
    }
}
