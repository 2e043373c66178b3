// Stand-in for the earlier release's data model (outside code that cannot be had): the members
// that the upgrade helper reads from a 1.1 backup set.

using System;

namespace Melretro.Pointbackup.Service.Backup.Partial.InternalSPWrappers
{
    /// <summary>
    /// Base of the backup objects that have a Guid id and can be selected.
    /// </summary>
    [Serializable]
    public abstract class InternalPBObject
    {
        public string DisplayName { get; set; }
        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool Selected { get; set; }
        public bool SelectedAllowed { get; set; }
    }
}
