using System;
using Melretro.Pointbackup.Shared.SPWrappers.IndexedCollections;
using UpgradeObjects.Lightweight;

namespace Melretro.Pointbackup.Shared.SPWrappers.Live
{
    /// <summary>
    /// A web of the live farm with its subwebs and lists, as shown in a selection tree.
    /// </summary>
    [Serializable]
    public class LivePBWeb : PBSerializedObject
    {
        private readonly PBSerializedObjectList<LivePBWeb> _Webs = new PBSerializedObjectList<LivePBWeb>();
        private readonly PBSerializedObjectList<LivePBList> _Lists = new PBSerializedObjectList<LivePBList>();

        public LivePBWeb(Guid id, bool selectedAllowed)
            : base(id)
        {
            SelectedAllowed = selectedAllowed;
        }

        /// <summary>
        /// Copies a web of an upgraded selection tree with its subwebs and lists.
        /// </summary>
        internal LivePBWeb(UpgradePBLiveWeb upgradeWeb)
            : this(upgradeWeb.Id, upgradeWeb.SelectedAllowed)
        {
            Selected = upgradeWeb.Selected;
            foreach (UpgradePBLiveWeb upgradeSubweb in upgradeWeb.Webs)
                _Webs.Add(new LivePBWeb(upgradeSubweb));
            foreach (UpgradePBLiveList upgradeList in upgradeWeb.Lists)
                _Lists.Add(new LivePBList(upgradeList));
        }

        /// <summary>
        /// True when the whole web is selected; null when only part of it is.
        /// </summary>
        public bool? Selected { get; set; }

        /// <summary>
        /// Whether the current user has the rights to select the whole web.
        /// </summary>
        public bool SelectedAllowed { get; private set; }

        public PBSerializedObjectList<LivePBWeb> Webs
        {
            get { return _Webs; }
        }

        public PBSerializedObjectList<LivePBList> Lists
        {
            get { return _Lists; }
        }
    }
}
