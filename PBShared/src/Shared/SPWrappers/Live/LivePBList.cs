using System;
using UpgradeObjects.Lightweight;

namespace Melretro.Pointbackup.Shared.SPWrappers.Live
{
    /// <summary>
    /// A list of the live farm.
    /// </summary>
    [Serializable]
    public class LivePBList : PBList
    {
        public LivePBList(Guid id, LivePBFolder rootFolder)
            : base(id)
        {
            RootFolder = rootFolder;
        }

        /// <summary>
        /// Copies a list of an upgraded selection tree with its root folder, when it has one.
        /// </summary>
        internal LivePBList(UpgradePBLiveList upgradeList)
            : this(upgradeList.Id,
                   upgradeList.RootFolder == null ? null : new LivePBFolder(upgradeList.RootFolder.Id, upgradeList.RootFolder.ContainingDocumentLibrary))
        {
            Selected = upgradeList.Selected;
        }

        /// <summary>
        /// True when the whole list is selected; null when only part of it is.
        /// </summary>
        public bool? Selected { get; set; }

        public LivePBFolder RootFolder { get; private set; }
    }
}
