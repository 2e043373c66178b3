// Stand-in for the earlier release's data model (outside code that cannot be had): the members
// that the upgrade helper reads from a 1.1 backup set.

using System;
using System.Collections;
using System.Collections.Generic;

namespace Melretro.Pointbackup.Service.Backup.Partial.InternalSPWrappers
{
    /// <summary>
    /// A web with its lists, folders, files and settings. Its site, parent web
    /// and child webs are referred to by id.
    /// </summary>
    [Serializable]
    public class InternalPBWeb : InternalPBObject
    {
        public string AbsoluteUrl { get; set; }
        public List<InternalPBAlert> Alerts { get; set; } = new List<InternalPBAlert>();
        public List<InternalPBFile> AllFiles { get; set; } = new List<InternalPBFile>();
        public List<InternalPBFolder> AllFolders { get; set; } = new List<InternalPBFolder>();
        public bool AllowAutomaticASPXPageIndexing { get; set; }
        public Hashtable AllProperties { get; set; }
        public string AlternateCssUrl { get; set; }
        public string AlternateHeader { get; set; }
        public WebAnonymousState AnonymousState { get; set; }
        public WebASPXPageIndexMode AspxPageIndexMode { get; set; }
        public List<InternalPBGroup> AssociatedGroups { get; set; } = new List<InternalPBGroup>();
        public InternalPBGroup AssociatedOwnerGroup { get; set; }
        public InternalPBGroup AssociatedVisitorGroup { get; set; }
        public InternalPBUser Author { get; set; }
        public bool CacheAllSchema { get; set; }
        public short Configuration { get; set; }
        public List<InternalPBContentType> ContentTypes { get; set; } = new List<InternalPBContentType>();
        public int CurrencyLocaleId { get; set; }
        public string CustomMasterUrl { get; set; }
        public string Description { get; set; }
        public List<InternalPBEventReceiverDefinition> EventReceivers { get; set; }
        public List<InternalPBFeature> Features { get; set; } = new List<InternalPBFeature>();
        public List<InternalPBField> Fields { get; set; } = new List<InternalPBField>();
        public List<InternalPBGroup> Groups { get; set; } = new List<InternalPBGroup>();
        public bool HasUniqueRoleAssignments { get; set; }
        public bool HasUniqueRoleDefinitions { get; set; }
        public bool IncludeSupportingFolders { get; set; }
        public bool IsRootWeb { get; set; }
        public uint Language { get; set; }
        public List<InternalPBList> Lists { get; set; } = new List<InternalPBList>();
        public int Locale { get; set; }
        public string MasterUrl { get; set; }
        public InternalPBNavigation Navigation { get; set; }
        public bool NoCrawl { get; set; }
        public Guid? ParentWeb { get; set; }
        public bool ParserEnabled { get; set; }
        public bool PresenceEnabled { get; set; }
        public bool QuickLaunchEnabled { get; set; }
        public InternalPBRegionalSettings RegionalSettings { get; set; }
        public string RequestAccessEmail { get; set; }
        public List<InternalPBRoleAssignment> RoleAssignments { get; set; }
        public List<InternalPBRoleDefinition> RoleDefinitions { get; set; }
        public InternalPBFolder RootFolder { get; set; }
        public string ServerRelativeUrl { get; set; }
        public Guid Site { get; set; }
        public string SiteLogoDescription { get; set; }
        public string SiteLogoUrl { get; set; }
        public bool SyndicationEnabled { get; set; }
        public string Theme { get; set; }
        public string Title { get; set; }
        public bool TreeViewEnabled { get; set; }
        public List<InternalPBUser> Users { get; set; } = new List<InternalPBUser>();
        public List<Guid> Webs { get; set; }
        public string WebTemplate { get; set; }
    }

    /// <summary>
    /// A web's regional settings.
    /// </summary>
    [Serializable]
    public class InternalPBRegionalSettings
    {
        public short AdjustHijriDays { get; set; }
        public short AlternateCalendarType { get; set; }
        public short CalendarType { get; set; }
        public short Collation { get; set; }
        public uint FirstDayOfWeek { get; set; }
        public short FirstWeekOfYear { get; set; }
        public uint LocaleId { get; set; }
        public bool ShowWeeks { get; set; }
        public bool Time24 { get; set; }
        public short WorkDayEndHour { get; set; }
        public short WorkDays { get; set; }
        public short WorkDayStartHour { get; set; }
    }

    /// <summary>
    /// A web's navigation.
    /// </summary>
    [Serializable]
    public class InternalPBNavigation : InternalPBObject
    {
        public InternalPBNavigationNode Home { get; set; }
        public List<InternalPBNavigationNode> QuickLaunch { get; set; } = new List<InternalPBNavigationNode>();
        public List<InternalPBNavigationNode> TopNavigationBar { get; set; } = new List<InternalPBNavigationNode>();
        public bool UseShared { get; set; }
    }

    /// <summary>
    /// A navigation node and its children.
    /// </summary>
    [Serializable]
    public class InternalPBNavigationNode : InternalPBObject
    {
        public List<InternalPBNavigationNode> Children { get; set; }
        public bool IsExternal { get; set; }
        public bool IsVisible { get; set; }
        public int NodeId { get; set; }
        public string RelativeUrl { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }
    }

    /// <summary>
    /// An alert.
    /// </summary>
    [Serializable]
    public class InternalPBAlert : InternalPBObject
    {
        public SPAlertFrequency AlertFrequency { get; set; }
        public string AlertTemplateName { get; set; }
        public DateTime AlertTime { get; set; }
        public SPAlertType AlertType { get; set; }
        public bool AlwaysNotify { get; set; }
        public string DynamicRecipient { get; set; }
        public SPEventType EventType { get; set; }
        public int EventTypeBitmask { get; set; }
        public string Filter { get; set; }
        public int ItemId { get; set; }
        public Guid ListId { get; set; }
        public Guid MatchId { get; set; }
        public Hashtable Properties { get; set; }
        public SPAlertStatus Status { get; set; }
        public string Title { get; set; }
        public int UserId { get; set; }
    }
}
