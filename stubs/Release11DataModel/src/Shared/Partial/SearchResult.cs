// Stand-in for the earlier release's data model (outside code that cannot be had): the members
// that the upgrade helper reads from a 1.1 repository row.

using System;

namespace Melretro.Pointbackup.Shared.Partial
{
    /// <summary>
    /// An object found by a search of the backup sets, as a restore request names it.
    /// </summary>
    [Serializable]
    public class SearchResult
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }
    }
}
