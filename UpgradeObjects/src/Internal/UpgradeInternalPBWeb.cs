/*
 * Holds the serializable data copy of a web and of the settings, navigation and alerts it carries,
 * as plain properties with no behaviour. Links to the site, the parent web and the child webs are
 * Guid ids, so the webs of a site form a flat set joined by id rather than one nested object
 * graph. Lists, folders, files, groups, users and role definitions are embedded as full copies.
 * The whole graph, including each Hashtable's contents, must be serializable to cross the remoting
 * boundary.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace UpgradeObjects.Internal
{
    /// <summary>
    /// Upgrade copy of a web with its lists, folders, files and settings. Its site, parent web
    /// and child webs are referred to by id. Enums are carried as their integer values.
    /// </summary>
    [Serializable]
    public class UpgradeInternalPBWeb : UpgradeInternalPBObject
    {
        public string AbsoluteUrl { get; set; }
        public List<UpgradeInternalPBAlert> Alerts { get; set; }
        public List<UpgradeInternalPBFile> AllFiles { get; set; }
        public List<UpgradeInternalPBFolder> AllFolders { get; set; }
        public bool AllowAutomaticASPXPageIndexing { get; set; }
        /// <summary>
        /// An untyped Hashtable. Serializing the web also serializes every key and value stored
        /// here, so one value whose type is not serializable makes the whole web fail to serialize.
        /// </summary>
        public Hashtable AllProperties { get; set; }
        public string AlternateCssUrl { get; set; }
        public string AlternateHeader { get; set; }
        public int AnonymousState { get; set; }
        public int AspxPageIndexMode { get; set; }
        public List<UpgradeInternalPBGroup> AssociatedGroups { get; set; }
        /// <summary>
        /// The associated owner and visitor groups are embedded group copies, each with its own
        /// Owner and Users.
        /// </summary>
        public UpgradeInternalPBGroup AssociatedOwnerGroup { get; set; }
        public UpgradeInternalPBGroup AssociatedVisitorGroup { get; set; }
        public UpgradeInternalPBUser Author { get; set; }
        public bool CacheAllSchema { get; set; }
        public short Configuration { get; set; }
        public List<UpgradeInternalPBContentType> ContentTypes { get; set; }
        public int CurrencyLocaleId { get; set; }
        public string CustomMasterUrl { get; set; }
        public string Description { get; set; }
        public List<UpgradeInternalPBEventReceiverDefinition> EventReceivers { get; set; }
        public List<UpgradeInternalPBFeature> Features { get; set; }
        public List<UpgradeInternalPBField> Fields { get; set; }
        public List<UpgradeInternalPBGroup> Groups { get; set; }
        public bool HasUniqueRoleAssignments { get; set; }
        public bool HasUniqueRoleDefinitions { get; set; }
        public bool IncludeSupportingFolders { get; set; }
        public bool IsRootWeb { get; set; }
        public uint Language { get; set; }
        public List<UpgradeInternalPBList> Lists { get; set; }
        public int Locale { get; set; }
        public string MasterUrl { get; set; }
        public UpgradeInternalPBNavigation Navigation { get; set; }
        public bool NoCrawl { get; set; }
        /// <summary>
        /// This is nullable, so a web copy can carry no parent id at all. IsRootWeb is a separate
        /// flag and is not computed from this value.
        /// </summary>
        public Guid? ParentWeb { get; set; }
        public bool ParserEnabled { get; set; }
        public bool PresenceEnabled { get; set; }
        public bool QuickLaunchEnabled { get; set; }
        public UpgradeInternalPBRegionalSettings RegionalSettings { get; set; }
        public string RequestAccessEmail { get; set; }
        /// <summary>
        /// Assignments carry their member only as MemberId and MemberName, so no user or group
        /// object is embedded here. Their role definition bindings are embedded as full definition
        /// copies.
        /// </summary>
        public List<UpgradeInternalPBRoleAssignment> RoleAssignments { get; set; }
        public List<UpgradeInternalPBRoleDefinition> RoleDefinitions { get; set; }
        /// <summary>
        /// The root folder is an embedded folder copy, separate from the AllFolders list.
        /// </summary>
        public UpgradeInternalPBFolder RootFolder { get; set; }
        public string ServerRelativeUrl { get; set; }
        /// <summary>
        /// The id of the owning site collection. The site in turn lists this web's id in its
        /// AllWebs.
        /// </summary>
        public Guid Site { get; set; }
        public string SiteLogoDescription { get; set; }
        public string SiteLogoUrl { get; set; }
        public bool SyndicationEnabled { get; set; }
        public string Theme { get; set; }
        public string Title { get; set; }
        public bool TreeViewEnabled { get; set; }
        public List<UpgradeInternalPBUser> Users { get; set; }
        /// <summary>
        /// Only the ids of the child webs. To walk a subtree, read each id's own web copy and
        /// continue with its Webs.
        /// </summary>
        public List<Guid> Webs { get; set; }
        public string WebTemplate { get; set; }
    }

    /// <summary>
    /// Upgrade copy of a web's regional settings.
    /// </summary>
    [Serializable]
    public class UpgradeInternalPBRegionalSettings
    {
        public short AdjustHijriDays { get; set; }
        public short AlternateCalendarType { get; set; }
        public short CalendarType { get; set; }
        public short Collation { get; set; }
        /// <summary>
        /// FirstDayOfWeek and LocaleId are uint, while the web's own Locale is int. Conversions
        /// between them need an explicit cast.
        /// </summary>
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
    /// Upgrade copy of a web's navigation.
    /// </summary>
    [Serializable]
    public class UpgradeInternalPBNavigation : UpgradeInternalPBObject
    {
        /// <summary>
        /// Home is a single node tree, while QuickLaunch and TopNavigationBar are lists of node
        /// trees.
        /// </summary>
        public UpgradeInternalPBNavigationNode Home { get; set; }
        public List<UpgradeInternalPBNavigationNode> QuickLaunch { get; set; }
        public List<UpgradeInternalPBNavigationNode> TopNavigationBar { get; set; }
        public bool UseShared { get; set; }
    }

    /// <summary>
    /// Upgrade copy of a navigation node and its children.
    /// </summary>
    [Serializable]
    public class UpgradeInternalPBNavigationNode : UpgradeInternalPBObject
    {
        /// <summary>
        /// Nodes nest to any depth through Children, and serializing a node takes its whole subtree
        /// with it.
        /// </summary>
        public List<UpgradeInternalPBNavigationNode> Children { get; set; }
        public bool IsExternal { get; set; }
        public bool IsVisible { get; set; }
        /// <summary>
        /// NodeId is an int id held beside the inherited Guid Id, so each node carries two
        /// identifiers.
        /// </summary>
        public int NodeId { get; set; }
        public string RelativeUrl { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }
    }

    /// <summary>
    /// Upgrade copy of an alert. Enums are carried as their integer values.
    /// </summary>
    [Serializable]
    public class UpgradeInternalPBAlert : UpgradeInternalPBObject
    {
        public int AlertFrequency { get; set; }
        public string AlertTemplateName { get; set; }
        public DateTime AlertTime { get; set; }
        public int AlertType { get; set; }
        public bool AlwaysNotify { get; set; }
        public string DynamicRecipient { get; set; }
        public int EventType { get; set; }
        public int EventTypeBitmask { get; set; }
        public string Filter { get; set; }
        public int ItemId { get; set; }
        /// <summary>
        /// The alert refers to its list by Guid, and to its item and user only by int ids, not by
        /// embedded copies.
        /// </summary>
        public Guid ListId { get; set; }
        public Guid MatchId { get; set; }
        /// <summary>
        /// Like AllProperties, every key and value in this Hashtable must be serializable for the
        /// alert to serialize.
        /// </summary>
        public Hashtable Properties { get; set; }
        public int Status { get; set; }
        public string Title { get; set; }
        public int UserId { get; set; }
    }
}
