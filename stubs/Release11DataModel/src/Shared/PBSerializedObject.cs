// Stand-in for the earlier release's data model (outside code that cannot be had): the members
// that the upgrade helper reads from a 1.1 repository row.

using System;

namespace Melretro.Pointbackup.Shared
{
    /// <summary>
    /// Base of the objects of selection trees and of the backup set objects that a restore names.
    /// </summary>
    [Serializable]
    public abstract class PBSerializedObject
    {
        public Guid Id { get; set; }
    }
}
