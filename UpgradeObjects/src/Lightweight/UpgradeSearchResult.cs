using System;

namespace UpgradeObjects.Lightweight
{
    /// <summary>
    /// An object found by a search of the backup sets, as a restore request of the earlier release
    /// names it.
    /// </summary>
    [Serializable]
    public class UpgradeSearchResult
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }
    }
}
