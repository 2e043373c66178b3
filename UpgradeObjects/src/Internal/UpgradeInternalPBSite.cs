/*
 * Holds the serializable data copy of a site collection, its quota and its activated features, as
 * plain properties with no behaviour. The site's webs are not embedded: AllWebs and RootWeb hold
 * only their Guid ids, and each web is read as its own copy. Owner, SecondaryContact and
 * SystemAccount are embedded as full user copies.
 */
using System;
using System.Collections.Generic;

namespace UpgradeObjects.Internal
{
    /// <summary>
    /// Upgrade copy of a site collection. Its webs are referred to by id.
    /// </summary>
    [Serializable]
    public class UpgradeInternalPBSite : UpgradeInternalPBObject
    {
        /// <summary>
        /// Only ids are kept here, so the site's copy does not grow with the number of its webs.
        /// </summary>
        public List<Guid> AllWebs { get; set; }
        public short Configuration { get; set; }
        public string Description { get; set; }
        public List<UpgradeInternalPBFeature> Features { get; set; }
        public bool HostHeaderIsSiteName { get; set; }
        public int Locale { get; set; }
        public string LockIssue { get; set; }
        public UpgradeInternalPBUser Owner { get; set; }
        public string PortalName { get; set; }
        public string PortalUrl { get; set; }
        /// <summary>
        /// A single embedded quota copy, not a reference by id as the webs are.
        /// </summary>
        public UpgradeInternalPBQuota Quota { get; set; }
        public bool ReadLocked { get; set; }
        public bool ReadOnly { get; set; }
        public Guid RootWeb { get; set; }
        public UpgradeInternalPBUser SecondaryContact { get; set; }
        public bool SyndicationEnabled { get; set; }
        public UpgradeInternalPBUser SystemAccount { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }
        public Guid WebApplication { get; set; }
        public string WebTemplate { get; set; }
        public string WebTemplateName { get; set; }
        public int Zone { get; set; }
    }

    /// <summary>
    /// Upgrade copy of a site quota.
    /// </summary>
    [Serializable]
    public class UpgradeInternalPBQuota
    {
        public int InvitedUserMaximumLevel { get; set; }
        public ushort QuotaId { get; set; }
        public string QuotaTemplateName { get; set; }
        /// <summary>
        /// Both storage levels are long, so they can hold values beyond the int range.
        /// </summary>
        public long StorageMaximumLevel { get; set; }
        public long StorageWarningLevel { get; set; }
    }

    /// <summary>
    /// Upgrade copy of an activated feature.
    /// </summary>
    [Serializable]
    public class UpgradeInternalPBFeature : UpgradeInternalPBObject
    {
    }
}
