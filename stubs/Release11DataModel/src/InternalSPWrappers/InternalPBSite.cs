// Stand-in for the earlier release's data model (outside code that cannot be had): the members
// that the upgrade helper reads from a 1.1 backup set.

using System;
using System.Collections.Generic;

namespace Melretro.Pointbackup.Service.Backup.Partial.InternalSPWrappers
{
    /// <summary>
    /// A site collection. Its webs are referred to by id.
    /// </summary>
    [Serializable]
    public class InternalPBSite : InternalPBObject
    {
        public List<Guid> AllWebs { get; set; }
        public short Configuration { get; set; }
        public string Description { get; set; }
        public List<InternalPBFeature> Features { get; set; } = new List<InternalPBFeature>();
        public bool HostHeaderIsSiteName { get; set; }
        public int Locale { get; set; }
        public string LockIssue { get; set; }
        public InternalPBUser Owner { get; set; }
        public string PortalName { get; set; }
        public string PortalUrl { get; set; }
        public InternalPBQuota Quota { get; set; }
        public bool ReadLocked { get; set; }
        public bool ReadOnly { get; set; }
        public Guid RootWeb { get; set; }
        public InternalPBUser SecondaryContact { get; set; }
        public bool SyndicationEnabled { get; set; }
        public InternalPBUser SystemAccount { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }
        public Guid WebApplication { get; set; }
        public string WebTemplate { get; set; }
        public string WebTemplateName { get; set; }
        public SPUrlZone Zone { get; set; }
    }

    /// <summary>
    /// A site quota.
    /// </summary>
    [Serializable]
    public class InternalPBQuota
    {
        public int InvitedUserMaximumLevel { get; set; }
        public ushort QuotaId { get; set; }
        public string QuotaTemplateName { get; set; }
        public long StorageMaximumLevel { get; set; }
        public long StorageWarningLevel { get; set; }
    }

    /// <summary>
    /// An activated feature.
    /// </summary>
    [Serializable]
    public class InternalPBFeature : InternalPBObject
    {
    }
}
