using System;
using Melretro.Pointbackup.Shared.SPWrappers.IndexedCollections;

namespace Melretro.Pointbackup.Shared.SPWrappers.Live
{
    /// <summary>
    /// A web of the live farm with its subwebs, as shown in a selection tree.
    /// </summary>
    [Serializable]
    public class LivePBWeb : PBSerializedObject
    {
        private readonly PBSerializedObjectList<LivePBWeb> _Webs = new PBSerializedObjectList<LivePBWeb>();

        public LivePBWeb(Guid id, bool selectedAllowed)
            : base(id)
        {
            SelectedAllowed = selectedAllowed;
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
    }
}
