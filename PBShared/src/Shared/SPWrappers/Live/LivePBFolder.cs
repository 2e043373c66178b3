using System;

namespace Melretro.Pointbackup.Shared.SPWrappers.Live
{
    /// <summary>
    /// A folder of a live list.
    /// </summary>
    [Serializable]
    public class LivePBFolder : PBSerializedObject
    {
        public LivePBFolder(Guid id, Guid containingDocumentLibrary)
            : base(id)
        {
            ContainingDocumentLibrary = containingDocumentLibrary;
        }

        /// <summary>
        /// The document library that holds the folder; empty when the folder is not in one.
        /// </summary>
        public Guid ContainingDocumentLibrary { get; private set; }
    }
}
