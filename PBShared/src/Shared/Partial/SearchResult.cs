using System;
using UpgradeObjects.Lightweight;

namespace Melretro.Pointbackup.Shared.Partial
{
    /// <summary>
    /// An object found by a search of the backup sets, as a restore request names it.
    /// </summary>
    [Serializable]
    public class SearchResult
    {
        /// <summary>
        /// Copies a search result of a restore request of the earlier release, handed over by the
        /// upgrade helper.
        /// </summary>
        public SearchResult(UpgradeSearchResult upgradeSearchResult)
        {
            Id = upgradeSearchResult.Id;
            Title = upgradeSearchResult.Title;
            Url = upgradeSearchResult.Url;
        }

        /// <summary>
        /// The id of the object found.
        /// </summary>
        public Guid Id { get; private set; }

        public string Title { get; private set; }
        public string Url { get; private set; }
    }
}
