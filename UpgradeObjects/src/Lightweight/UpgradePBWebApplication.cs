using System;
using System.Collections.Generic;

namespace UpgradeObjects.Lightweight
{
    /// <summary>
    /// A web application of a selection tree that a backup request or operation of the earlier
    /// release holds, with its site collections. Selected is null when only part of it is selected.
    /// </summary>
    [Serializable]
    public class UpgradePBWebApplication : UpgradePBSerializedObject
    {
        public bool? Selected { get; set; }
        public List<UpgradePBSite> Sites { get; set; }
    }

    /// <summary>
    /// A site collection of a selection tree, with its root web.
    /// </summary>
    [Serializable]
    public class UpgradePBSite : UpgradePBSerializedObject
    {
        public bool? Selected { get; set; }
        public bool SelectedAllowed { get; set; }
        public UpgradePBLiveWeb RootWeb { get; set; }
    }

    /// <summary>
    /// A web of a selection tree, with its subwebs and lists.
    /// </summary>
    [Serializable]
    public class UpgradePBLiveWeb : UpgradePBSerializedObject
    {
        public bool? Selected { get; set; }
        public bool SelectedAllowed { get; set; }
        public List<UpgradePBLiveWeb> Webs { get; set; }
        public List<UpgradePBLiveList> Lists { get; set; }
    }

    /// <summary>
    /// A list of a selection tree. Of its root folder only the id and the containing document
    /// library are kept.
    /// </summary>
    [Serializable]
    public class UpgradePBLiveList : UpgradePBSerializedObject
    {
        public bool? Selected { get; set; }
        public UpgradePBFolder RootFolder { get; set; }
    }
}
