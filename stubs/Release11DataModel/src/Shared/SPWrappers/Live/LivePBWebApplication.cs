// Stand-in for the earlier release's data model (outside code that cannot be had): the members
// that the upgrade helper reads from a 1.1 repository row.

using System;
using System.Collections.Generic;

namespace Melretro.Pointbackup.Shared.SPWrappers.Live
{
    /// <summary>
    /// A web application of a selection tree, as backup requests and operations hold it. Selected
    /// is null when only part of an object is selected.
    /// </summary>
    [Serializable]
    public class LivePBWebApplication : PBSerializedObject
    {
        public bool? Selected { get; set; }
        public List<LivePBSite> Sites { get; set; } = new List<LivePBSite>();
    }

    /// <summary>
    /// A site collection of a selection tree.
    /// </summary>
    [Serializable]
    public class LivePBSite : PBSerializedObject
    {
        public LivePBWeb RootWeb { get; set; }
        public bool? Selected { get; set; }
        public bool SelectedAllowed { get; set; }
    }

    /// <summary>
    /// A web of a selection tree.
    /// </summary>
    [Serializable]
    public class LivePBWeb : PBSerializedObject
    {
        public List<LivePBList> Lists { get; set; } = new List<LivePBList>();
        public bool? Selected { get; set; }
        public bool SelectedAllowed { get; set; }
        public List<LivePBWeb> Webs { get; set; } = new List<LivePBWeb>();
    }

    /// <summary>
    /// A list of a selection tree.
    /// </summary>
    [Serializable]
    public class LivePBList : PBSerializedObject
    {
        public LivePBFolder RootFolder { get; set; }
        public bool? Selected { get; set; }
    }

    /// <summary>
    /// The root folder of a list of a selection tree.
    /// </summary>
    [Serializable]
    public class LivePBFolder : PBSerializedObject
    {
        public Guid ContainingDocumentLibrary { get; set; }
    }
}
