/*
 * Turns a backup object graph into a parallel graph of upgrade objects, with one static builder
 * for each backup type. A caller starts from BuildUpgradeInternalPBSite for a site and from
 * BuildUpgradeInternalPBWeb for each web. Those builders call the narrower ones, so control fans
 * out from web to list to item, from folder to subfolder and file, and from content type to field,
 * field link and workflow association. Elements read from source collections are cast to their
 * concrete backup types before being handed on. Enum members become plain integers, and permission
 * masks become longs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melretro.Pointbackup.Service.Backup.Partial.InternalSPWrappers;
using UpgradeObjects.Internal;

namespace ExportBackupSetService.Builders
{
    /// <summary>
    /// Builds the upgrade copy of each backup object one type at a time. Nested collections are
    /// always rebuilt as new lists of upgrade objects, while scalars, strings, dictionaries and
    /// reference-typed members with no builder of their own are assigned as they are, so both
    /// graphs share those instances. The builders keep no state, so they can run in any order and
    /// be called more than once on the same input.
    /// </summary>
    internal static class UpgradeInternalPBObjectFactory
    {
        #region Public Build Methods

        /// <summary>
        /// Owner, SystemAccount and Quota must not be null, because their builders read members
        /// without checking. Only SecondaryContact is optional.
        /// </summary>
        public static UpgradeInternalPBSite BuildUpgradeInternalPBSite(InternalPBSite site)
        {
            // The assignments below mostly follow the members' alphabetical order. None of them
            // reads a value set earlier, so reordering them does not change the result.
            var siteUpgrade = new UpgradeInternalPBSite();
            // AllWebs and RootWeb are carried over as they stand. The webs themselves are
            // converted separately, through BuildUpgradeInternalPBWeb.
            siteUpgrade.AllWebs = site.AllWebs;
            siteUpgrade.Configuration = site.Configuration;
            siteUpgrade.Description = site.Description;
            siteUpgrade.DisplayName = site.DisplayName;
            // The list is only pre-sized from the source Count to avoid regrowth. An empty
            // Features collection gives an empty list, while a null collection throws when Count
            // is read.
            siteUpgrade.Features = new List<UpgradeInternalPBFeature>(site.Features.Count);
            foreach (var serializedFeature in site.Features)
            {
                // A null element casts to null without error, then throws inside
                // BuildUpgradeInternalPBFeature as soon as its DisplayName is read.
                var feature = (InternalPBFeature) serializedFeature;
                siteUpgrade.Features.Add(BuildUpgradeInternalPBFeature(feature));
            }
            siteUpgrade.HostHeaderIsSiteName = site.HostHeaderIsSiteName;
            siteUpgrade.Id = site.Id;
            siteUpgrade.Locale = site.Locale;
            siteUpgrade.LockIssue = site.LockIssue;
            siteUpgrade.Name = site.Name;
            // The owner becomes a new upgrade user. If the same source user is also SystemAccount
            // or SecondaryContact, each of those members gets its own separate copy.
            siteUpgrade.Owner = BuildUpgradeInternalPBUser(site.Owner);
            siteUpgrade.PortalName = site.PortalName;
            siteUpgrade.PortalUrl = site.PortalUrl;
            // The quota is copied member by member into a new object rather than shared with the
            // source site.
            siteUpgrade.Quota = BuildUpgradeInternalPBQuota(site.Quota);
            siteUpgrade.ReadLocked = site.ReadLocked;
            siteUpgrade.ReadOnly = site.ReadOnly;
            siteUpgrade.RootWeb = site.RootWeb;
            // When SecondaryContact is null nothing is assigned, so the output member keeps
            // whatever default the upgrade type gives it.
            if (site.SecondaryContact != null)
            {
                siteUpgrade.SecondaryContact = BuildUpgradeInternalPBUser(site.SecondaryContact);
            }
            siteUpgrade.Selected = site.Selected;
            siteUpgrade.SelectedAllowed = site.SelectedAllowed;
            siteUpgrade.SyndicationEnabled = site.SyndicationEnabled;
            // SystemAccount is converted the same way as Owner, into an upgrade user of its own.
            siteUpgrade.SystemAccount = BuildUpgradeInternalPBUser(site.SystemAccount);
            siteUpgrade.Title = site.Title;
            siteUpgrade.Url = site.Url;
            siteUpgrade.WebApplication = site.WebApplication;
            siteUpgrade.WebTemplate = site.WebTemplate;
            siteUpgrade.WebTemplateName = site.WebTemplateName;
            // The enum is stored as its underlying integer. A maintainer who reorders or renumbers
            // the source enum changes what the exported value means.
            siteUpgrade.Zone = (int) site.Zone;
            return siteUpgrade;
        }

        /// <summary>
        /// Converts one web and everything it owns except its child webs: alerts, files, folders,
        /// groups, users, content types, fields, features, lists, navigation, regional settings and
        /// role data. A user or group reached through several of these paths is built once per
        /// path, so the output holds several equal but separate objects.
        /// </summary>
        public static UpgradeInternalPBWeb BuildUpgradeInternalPBWeb(InternalPBWeb web)
        {
            var webUpgrade = new UpgradeInternalPBWeb();
            webUpgrade.AbsoluteUrl = web.AbsoluteUrl;
            // Alerts are appended as they are read, so the output keeps the source enumeration
            // order. The same holds for every collection rebuilt in this method.
            webUpgrade.Alerts = new List<UpgradeInternalPBAlert>(web.Alerts.Count);
            foreach (var serializedAlert in web.Alerts)
            {
                var alert = (InternalPBAlert) serializedAlert;
                webUpgrade.Alerts.Add(BuildUpgradeInternalPBAlert(alert));
            }
            // BuildUpgradeInternalPBFolder also converts each folder's Files and SubFolders. A
            // file that appears both in AllFiles and inside a folder in AllFolders is therefore
            // built twice, as two unrelated upgrade files.
            webUpgrade.AllFiles = new List<UpgradeInternalPBFile>(web.AllFiles.Count);
            foreach (var serializedFile in web.AllFiles)
            {
                var file = (InternalPBFile) serializedFile;
                webUpgrade.AllFiles.Add(BuildUpgradeInternalPBFile(file));
            }
            webUpgrade.AllFolders = new List<UpgradeInternalPBFolder>(web.AllFolders.Count);
            foreach (var serializedFolder in web.AllFolders)
            {
                var folder = (InternalPBFolder) serializedFolder;
                webUpgrade.AllFolders.Add(BuildUpgradeInternalPBFolder(folder));
            }
            webUpgrade.AllowAutomaticASPXPageIndexing = web.AllowAutomaticASPXPageIndexing;
            // AllProperties is assigned rather than rebuilt, so the upgrade web and the backup web
            // refer to the same property collection.
            webUpgrade.AllProperties = web.AllProperties;
            webUpgrade.AlternateCssUrl = web.AlternateCssUrl;
            webUpgrade.AlternateHeader = web.AlternateHeader;
            // AnonymousState and AspxPageIndexMode are flattened to their underlying integers
            // through explicit casts. A member whose value is 2 is written as 2, and reading it
            // back needs the same enum definition.
            webUpgrade.AnonymousState = (int) web.AnonymousState;
            webUpgrade.AspxPageIndexMode = (int) web.AspxPageIndexMode;
            // AssociatedGroups, the owner and visitor groups and the Groups list below are each
            // converted on their own. A group listed in several of them yields several unrelated
            // upgrade groups, each with its own copies of its users.
            webUpgrade.AssociatedGroups = new List<UpgradeInternalPBGroup>(web.AssociatedGroups.Count);
            foreach (var serializedGroup in web.AssociatedGroups)
            {
                var group = (InternalPBGroup) serializedGroup;
                webUpgrade.AssociatedGroups.Add(BuildUpgradeInternalPBGroup(group));
            }
            // The owner and visitor groups are optional. A null value leaves the upgrade member
            // unassigned instead of throwing.
            if (web.AssociatedOwnerGroup != null)
            {
                webUpgrade.AssociatedOwnerGroup = BuildUpgradeInternalPBGroup(web.AssociatedOwnerGroup);
            }
            if (web.AssociatedVisitorGroup != null)
            {
                webUpgrade.AssociatedVisitorGroup = BuildUpgradeInternalPBGroup(web.AssociatedVisitorGroup);
            }
            // Author is optional on a web, unlike Owner on a site, which the site builder converts
            // without a check.
            if (web.Author != null)
            {
                webUpgrade.Author = BuildUpgradeInternalPBUser(web.Author);
            }
            webUpgrade.CacheAllSchema = web.CacheAllSchema;
            webUpgrade.Configuration = web.Configuration;
            webUpgrade.ContentTypes = new List<UpgradeInternalPBContentType>(web.ContentTypes.Count);
            // Content type elements are passed to the builder without a cast, so this loop depends
            // on the collection's element type converting to InternalPBContentType implicitly.
            foreach (var contentType in web.ContentTypes)
            {
                webUpgrade.ContentTypes.Add(BuildUpgradeInternalPBContentType(contentType));
            }
            webUpgrade.CurrencyLocaleId = web.CurrencyLocaleId;
            webUpgrade.CustomMasterUrl = web.CustomMasterUrl;
            webUpgrade.Description = web.Description;
            webUpgrade.DisplayName = web.DisplayName;
            // Event receivers, role assignments and role definitions are optional here. When they
            // are null the output member is left null. The other collections on a web are read
            // without a check, so they must never be null.
            if (web.EventReceivers != null)
            {
                // Count is read only after the null check above, so a web with no receivers
                // collection does not throw here.
                webUpgrade.EventReceivers = new List<UpgradeInternalPBEventReceiverDefinition>(web.EventReceivers.Count);
                foreach (var serializedEventReceiver in web.EventReceivers)
                {
                    var eventReceiver = (InternalPBEventReceiverDefinition) serializedEventReceiver;
                    webUpgrade.EventReceivers.Add(BuildUpgradeInternalPBEventReceiverDefinition(eventReceiver));
                }
            }
            webUpgrade.Features = new List<UpgradeInternalPBFeature>(web.Features.Count);
            foreach (var serializedFeature in web.Features)
            {
                var feature = (InternalPBFeature) serializedFeature;
                webUpgrade.Features.Add(BuildUpgradeInternalPBFeature(feature));
            }
            // Web-level fields are converted here. Fields held by lists and content types are
            // converted again by their own builders, as separate objects.
            webUpgrade.Fields = new List<UpgradeInternalPBField>(web.Fields.Count);
            foreach (var serializedField in web.Fields)
            {
                var field = (InternalPBField) serializedField;
                webUpgrade.Fields.Add(BuildUpgradeInternalPBField(field));
            }
            webUpgrade.Groups = new List<UpgradeInternalPBGroup>(web.Groups.Count);
            foreach (var group in web.Groups)
            {
                webUpgrade.Groups.Add(BuildUpgradeInternalPBGroup((InternalPBGroup) group));
            }
            webUpgrade.HasUniqueRoleAssignments = web.HasUniqueRoleAssignments;
            webUpgrade.HasUniqueRoleDefinitions = web.HasUniqueRoleDefinitions;
            webUpgrade.Id = web.Id;
            webUpgrade.IncludeSupportingFolders = web.IncludeSupportingFolders;
            webUpgrade.IsRootWeb = web.IsRootWeb;
            webUpgrade.Language = web.Language;
            // Each list goes through BuildUpgradeInternalPBList, which in turn converts its
            // content types, fields, folders, items, views and workflow associations.
            webUpgrade.Lists = new List<UpgradeInternalPBList>(web.Lists.Count);
            foreach (var serializedList in web.Lists)
            {
                var list = (InternalPBList) serializedList;
                webUpgrade.Lists.Add(BuildUpgradeInternalPBList(list));
            }
            webUpgrade.Locale = web.Locale;
            webUpgrade.MasterUrl = web.MasterUrl;
            webUpgrade.Name = web.Name;
            webUpgrade.Navigation = BuildUpgradeInternalPBNavigation(web.Navigation);
            webUpgrade.NoCrawl = web.NoCrawl;
            // ParentWeb and Site keep the source references, so the upgrade web points back into
            // the backup graph rather than to an upgrade parent or site.
            webUpgrade.ParentWeb = web.ParentWeb;
            webUpgrade.ParserEnabled = web.ParserEnabled;
            webUpgrade.PresenceEnabled = web.PresenceEnabled;
            webUpgrade.QuickLaunchEnabled = web.QuickLaunchEnabled;
            // RegionalSettings must be non-null, because its builder reads the argument's members
            // straight away.
            webUpgrade.RegionalSettings = BuildUpgradeInternalPBRegionalSettings(web.RegionalSettings);
            webUpgrade.RequestAccessEmail = web.RequestAccessEmail;
            // Role assignments are typed on the source side and need no cast, unlike the other
            // collections, whose elements are cast from their stored type one by one. An element
            // of the wrong type throws InvalidCastException and stops the whole build.
            if (web.RoleAssignments != null)
            {
                webUpgrade.RoleAssignments = new List<UpgradeInternalPBRoleAssignment>(web.RoleAssignments.Count);
                foreach (var roleAssignment in web.RoleAssignments)
                {
                    webUpgrade.RoleAssignments.Add(BuildUpgradeInternalPBRoleAssignment(roleAssignment));
                }
            }
            if (web.RoleDefinitions != null)
            {
                webUpgrade.RoleDefinitions = new List<UpgradeInternalPBRoleDefinition>(web.RoleDefinitions.Count);
                foreach (var serializedRoleDefinition in web.RoleDefinitions)
                {
                    var roleDefinition = (InternalPBRoleDefinition) serializedRoleDefinition;
                    webUpgrade.RoleDefinitions.Add(BuildUpgradeInternalPBRoleDefinition(roleDefinition));
                }
            }
            // RootFolder and Navigation are required here. BuildUpgradeInternalPBFolder and
            // BuildUpgradeInternalPBNavigation read their argument's members directly, so a null
            // value throws.
            webUpgrade.RootFolder = BuildUpgradeInternalPBFolder(web.RootFolder);
            webUpgrade.SelectedAllowed = web.SelectedAllowed;
            webUpgrade.Selected = web.Selected;
            webUpgrade.ServerRelativeUrl = web.ServerRelativeUrl;
            webUpgrade.Site = web.Site;
            webUpgrade.SiteLogoDescription = web.SiteLogoDescription;
            webUpgrade.SiteLogoUrl = web.SiteLogoUrl;
            webUpgrade.SyndicationEnabled = web.SyndicationEnabled;
            webUpgrade.Theme = web.Theme;
            webUpgrade.Title = web.Title;
            webUpgrade.TreeViewEnabled = web.TreeViewEnabled;
            // Users are converted in source order. A user who also appears in a group, as Author
            // or as a group owner gets an independent copy in each place.
            webUpgrade.Users = new List<UpgradeInternalPBUser>(web.Users.Count);
            foreach (var user in web.Users)
            {
                webUpgrade.Users.Add(BuildUpgradeInternalPBUser((InternalPBUser) user));
            }
            // Child webs are passed through as they are, not converted here. Each one has to be
            // built with its own call to BuildUpgradeInternalPBWeb.
            webUpgrade.Webs = web.Webs;
            webUpgrade.WebTemplate = web.WebTemplate;
            return webUpgrade;
        }

        /// <summary>
        /// Copies each regional setting as it stands, with no range or consistency checks.
        /// WorkDayStartHour and WorkDayEndHour, for example, are not compared with each other, and
        /// WorkDays keeps the source encoding unchanged.
        /// </summary>
        public static UpgradeInternalPBRegionalSettings BuildUpgradeInternalPBRegionalSettings(InternalPBRegionalSettings regionalSettings)
        {
            var regionalUpgrade = new UpgradeInternalPBRegionalSettings();
            regionalUpgrade.AdjustHijriDays = regionalSettings.AdjustHijriDays;
            regionalUpgrade.AlternateCalendarType = regionalSettings.AlternateCalendarType;
            regionalUpgrade.CalendarType = regionalSettings.CalendarType;
            regionalUpgrade.Collation = regionalSettings.Collation;
            regionalUpgrade.FirstDayOfWeek = regionalSettings.FirstDayOfWeek;
            regionalUpgrade.FirstWeekOfYear = regionalSettings.FirstWeekOfYear;
            regionalUpgrade.LocaleId = regionalSettings.LocaleId;
            regionalUpgrade.ShowWeeks = regionalSettings.ShowWeeks;
            regionalUpgrade.Time24 = regionalSettings.Time24;
            regionalUpgrade.WorkDayEndHour = regionalSettings.WorkDayEndHour;
            regionalUpgrade.WorkDays = regionalSettings.WorkDays;
            regionalUpgrade.WorkDayStartHour = regionalSettings.WorkDayStartHour;
            return regionalUpgrade;
        }

        /// <summary>
        /// QuickLaunch and TopNavigationBar must be non-null. A null Home is allowed and stays null
        /// in the output.
        /// </summary>
        public static UpgradeInternalPBNavigation BuildUpgradeInternalPBNavigation(InternalPBNavigation navigation)
        {
            var navigationUpgrade = new UpgradeInternalPBNavigation();
            navigationUpgrade.DisplayName = navigation.DisplayName;
            // Home needs no null check here, because the node builder returns null for a null
            // argument.
            navigationUpgrade.Home = BuildUpgradeInternalPBNavigationNode(navigation.Home);
            navigationUpgrade.Id = navigation.Id;
            navigationUpgrade.Name = navigation.Name;
            // QuickLaunch and TopNavigationBar use the same node builder, so the full Children
            // subtree of each top-level node is converted as well.
            navigationUpgrade.QuickLaunch = new List<UpgradeInternalPBNavigationNode>(navigation.QuickLaunch.Count);
            foreach (var serializedNode in navigation.QuickLaunch)
            {
                var node = (InternalPBNavigationNode) serializedNode;
                navigationUpgrade.QuickLaunch.Add(BuildUpgradeInternalPBNavigationNode(node));
            }
            navigationUpgrade.SelectedAllowed = navigation.SelectedAllowed;
            navigationUpgrade.Selected = navigation.Selected;
            // A null entry in TopNavigationBar casts to null and becomes a null entry in the
            // output list, the same as in QuickLaunch.
            navigationUpgrade.TopNavigationBar = new List<UpgradeInternalPBNavigationNode>(navigation.TopNavigationBar.Count);
            foreach (var serializedNode in navigation.TopNavigationBar)
            {
                var node = (InternalPBNavigationNode) serializedNode;
                navigationUpgrade.TopNavigationBar.Add(BuildUpgradeInternalPBNavigationNode(node));
            }
            navigationUpgrade.UseShared = navigation.UseShared;
            return navigationUpgrade;
        }

        /// <summary>
        /// A null node gives a null result, so a missing Home entry or null list entries carry
        /// through as nulls. Children recurse with no depth limit and no cycle check, so the node
        /// tree must be acyclic.
        /// </summary>
        public static UpgradeInternalPBNavigationNode BuildUpgradeInternalPBNavigationNode(InternalPBNavigationNode node)
        {
            if (node == null)
            {
                return null;
            }
            var nodeUpgrade = new UpgradeInternalPBNavigationNode();
            // A null Children collection stays null in the output rather than becoming an empty
            // list, so consumers must tell the two apart.
            if (node.Children != null)
            {
                // Children are converted depth first. For children A, which has child A1, and B,
                // the output holds A with A1 inside it, followed by B, matching the source order
                // at each level.
                nodeUpgrade.Children = new List<UpgradeInternalPBNavigationNode>(node.Children.Count);
                foreach (var serializedChildNode in node.Children)
                {
                    var childNode = (InternalPBNavigationNode) serializedChildNode;
                    nodeUpgrade.Children.Add(BuildUpgradeInternalPBNavigationNode(childNode));
                }
            }
            // The scalar members are copied after the children have been built. The order has no
            // effect, because the children do not read their parent.
            nodeUpgrade.DisplayName = node.DisplayName;
            nodeUpgrade.Id = node.Id;
            nodeUpgrade.IsExternal = node.IsExternal;
            nodeUpgrade.IsVisible = node.IsVisible;
            nodeUpgrade.Name = node.Name;
            nodeUpgrade.NodeId = node.NodeId;
            nodeUpgrade.RelativeUrl = node.RelativeUrl;
            nodeUpgrade.SelectedAllowed = node.SelectedAllowed;
            nodeUpgrade.Selected = node.Selected;
            nodeUpgrade.Title = node.Title;
            nodeUpgrade.Url = node.Url;
            return nodeUpgrade;
        }

        /// <summary>
        /// Converts one list. ContentTypes, Fields, Folders, Items, Views and WorkflowAssociations
        /// are read without a check and must be non-null. EventReceivers and RoleAssignments may be
        /// null, and then the output member stays unassigned.
        /// </summary>
        public static UpgradeInternalPBList BuildUpgradeInternalPBList(InternalPBList list)
        {
            var listUpgrade = new UpgradeInternalPBList();
            listUpgrade.AlertTemplate = list.AlertTemplate;
            listUpgrade.AllowDeletion = list.AllowDeletion;
            listUpgrade.AllowEveryoneViewItems = list.AllowEveryoneViewItems;
            listUpgrade.AllowMultiResponses = list.AllowMultiResponses;
            // The mask is written as a long through an explicit cast. Under C#'s default unchecked
            // context, such a cast does not throw for a source value outside long's range.
            listUpgrade.AnonymousPermMask64 = (long) list.AnonymousPermMask64;
            // BaseTemplate, BaseType, DefaultItemOpen and DraftVersionVisibility are flattened to
            // their integer values, like the web's enums.
            listUpgrade.BaseTemplate = (int) list.BaseTemplate;
            listUpgrade.BaseType = (int) list.BaseType;
            listUpgrade.ContentTypes = new List<UpgradeInternalPBContentType>(list.ContentTypes.Count);
            // Content types reached through a list are converted apart from the web's content
            // types. A type used in both places ends up as two upgrade objects.
            foreach (var contentType in list.ContentTypes)
            {
                listUpgrade.ContentTypes.Add(BuildUpgradeInternalPBContentType(contentType));
            }
            listUpgrade.ContentTypesEnabled = list.ContentTypesEnabled;
            listUpgrade.DefaultContentApprovalWorkflowId = list.DefaultContentApprovalWorkflowId;
            listUpgrade.DefaultItemOpen = (int) list.DefaultItemOpen;
            listUpgrade.Description = list.Description;
            listUpgrade.Direction = list.Direction;
            listUpgrade.DisplayName = list.DisplayName;
            listUpgrade.DocumentTemplateUrl = list.DocumentTemplateUrl;
            listUpgrade.DraftVersionVisibility = (int) list.DraftVersionVisibility;
            listUpgrade.EmailAlias = list.EmailAlias;
            listUpgrade.EnableAssignToEmail = list.EnableAssignToEmail;
            listUpgrade.EnableAttachments = list.EnableAttachments;
            listUpgrade.EnableDeployingList = list.EnableDeployingList;
            listUpgrade.EnableDeployWithDependentList = list.EnableDeployWithDependentList;
            listUpgrade.EnableFolderCreation = list.EnableFolderCreation;
            listUpgrade.EnableMinorVersions = list.EnableMinorVersions;
            listUpgrade.EnableModeration = list.EnableModeration;
            listUpgrade.EnableSchemaCaching = list.EnableSchemaCaching;
            listUpgrade.EnableSyndication = list.EnableSyndication;
            listUpgrade.EnableVersioning = list.EnableVersioning;
            if (list.EventReceivers != null)
            {
                listUpgrade.EventReceivers = new List<UpgradeInternalPBEventReceiverDefinition>(list.EventReceivers.Count);
                foreach (var serializedEventReceiver in list.EventReceivers)
                {
                    var eventReceiver = (InternalPBEventReceiverDefinition) serializedEventReceiver;
                    listUpgrade.EventReceivers.Add(BuildUpgradeInternalPBEventReceiverDefinition(eventReceiver));
                }
            }
            // The three event sink members are carried over unchanged next to the EventReceivers
            // list built above. The builder does not merge or reconcile the two.
            listUpgrade.EventSinkAssembly = list.EventSinkAssembly;
            listUpgrade.EventSinkClass = list.EventSinkClass;
            listUpgrade.EventSinkData = list.EventSinkData;
            listUpgrade.Fields = new List<UpgradeInternalPBField>(list.Fields.Count);
            foreach (var serializedField in list.Fields)
            {
                var field = (InternalPBField) serializedField;
                listUpgrade.Fields.Add(BuildUpgradeInternalPBField(field));
            }
            // List folders are stored as list items, not folders, so they go through the list item
            // builder.
            listUpgrade.Folders = new List<UpgradeInternalPBListItem>(list.Folders.Count);
            foreach (var serializedFolder in list.Folders)
            {
                var folder = (InternalPBListItem) serializedFolder;
                listUpgrade.Folders.Add(BuildUpgradeInternalPBListItem(folder));
            }
            listUpgrade.ForceCheckout = list.ForceCheckout;
            listUpgrade.HasUniqueRoleAssignments = list.HasUniqueRoleAssignments;
            listUpgrade.Hidden = list.Hidden;
            listUpgrade.Id = list.Id;
            listUpgrade.IrmEnabled = list.IrmEnabled;
            listUpgrade.IrmExpire = list.IrmExpire;
            listUpgrade.IrmReject = list.IrmReject;
            // Items are converted in source order. Each one gets its own optional moderation
            // information and role assignments from BuildUpgradeInternalPBListItem.
            listUpgrade.Items = new List<UpgradeInternalPBListItem>(list.Items.Count);
            foreach (var serializedItem in list.Items)
            {
                var item = (InternalPBListItem) serializedItem;
                listUpgrade.Items.Add(BuildUpgradeInternalPBListItem(item));
            }
            // Version limits are copied with no check against EnableVersioning or
            // EnableMinorVersions.
            listUpgrade.MajorVersionLimit = list.MajorVersionLimit;
            listUpgrade.MajorWithMinorVersionsLimit = list.MajorWithMinorVersionsLimit;
            listUpgrade.MultipleDataList = list.MultipleDataList;
            listUpgrade.Name = list.Name;
            listUpgrade.NoCrawl = list.NoCrawl;
            listUpgrade.OnQuickLaunch = list.OnQuickLaunch;
            listUpgrade.Ordered = list.Ordered;
            // ParentWeb and ParentWebUrl refer to the source web. This builder does not link the
            // list to the upgrade web produced by BuildUpgradeInternalPBWeb.
            listUpgrade.ParentWeb = list.ParentWeb;
            listUpgrade.ParentWebUrl = list.ParentWebUrl;
            listUpgrade.ReadSecurity = list.ReadSecurity;
            listUpgrade.RequestAccessEnabled = list.RequestAccessEnabled;
            if (list.RoleAssignments != null)
            {
                listUpgrade.RoleAssignments = new List<UpgradeInternalPBRoleAssignment>(list.RoleAssignments.Count);
                foreach (var roleAssignment in list.RoleAssignments)
                {
                    listUpgrade.RoleAssignments.Add(BuildUpgradeInternalPBRoleAssignment(roleAssignment));
                }
            }
            // RootFolder is copied as it stands, not rebuilt. The web's folders are converted
            // separately, through BuildUpgradeInternalPBWeb.
            listUpgrade.RootFolder = list.RootFolder;
            listUpgrade.RootFolderServerRelativeUrl = list.RootFolderServerRelativeUrl;
            listUpgrade.RootFolderWebRelativeUrl = list.RootFolderWebRelativeUrl;
            listUpgrade.SelectedAllowed = list.SelectedAllowed;
            listUpgrade.Selected = list.Selected;
            listUpgrade.SendToLocationName = list.SendToLocationName;
            listUpgrade.SendToLocationUrl = list.SendToLocationUrl;
            listUpgrade.ShowUser = list.ShowUser;
            listUpgrade.TemplateFeatureId = list.TemplateFeatureId;
            listUpgrade.Title = list.Title;
            // Each view may carry its own content type, which BuildUpgradeInternalPBView converts
            // again. That object is separate from the list's ContentTypes entries.
            listUpgrade.Views = new List<UpgradeInternalPBView>(list.Views.Count);
            foreach (var serializedView in list.Views)
            {
                var view = (InternalPBView) serializedView;
                listUpgrade.Views.Add(BuildUpgradeInternalPBView(view));
            }
            // Workflow associations must be present. An empty collection gives an empty list.
            listUpgrade.WorkflowAssociations = new List<UpgradeInternalPBWorkflowAssociation>(list.WorkflowAssociations.Count);
            foreach (var serializedWorkflowAssociation in list.WorkflowAssociations)
            {
                var workflowAssociation = (InternalPBWorkflowAssociation) serializedWorkflowAssociation;
                listUpgrade.WorkflowAssociations.Add(BuildUpgradeInternalPBWorkflowAssociation(workflowAssociation));
            }
            listUpgrade.WriteSecurity = list.WriteSecurity;
            return listUpgrade;
        }

        /// <summary>
        /// Copies a view's members one for one. Only ContentType is rebuilt, and only Scope is
        /// flattened to an integer. Query, ViewFields and the body, header, footer and empty
        /// templates are passed through untouched.
        /// </summary>
        public static UpgradeInternalPBView BuildUpgradeInternalPBView(InternalPBView view)
        {
            var viewUpgrade = new UpgradeInternalPBView();
            viewUpgrade.Aggregations = view.Aggregations;
            viewUpgrade.AggregationStatus = view.AggregationStatus;
            viewUpgrade.BaseViewId = view.BaseViewId;
            // A view may have no content type. In that case the upgrade view's ContentType is left
            // null.
            if (view.ContentType != null)
            {
                viewUpgrade.ContentType = BuildUpgradeInternalPBContentType(view.ContentType);
            }
            viewUpgrade.DefaultView = view.DefaultView;
            viewUpgrade.DefaultViewForContentType = view.DefaultViewForContentType;
            viewUpgrade.DisplayName = view.DisplayName;
            viewUpgrade.EditorModified = view.EditorModified;
            viewUpgrade.Formats = view.Formats;
            viewUpgrade.GroupByFooter = view.GroupByFooter;
            viewUpgrade.GroupByHeader = view.GroupByHeader;
            viewUpgrade.Hidden = view.Hidden;
            viewUpgrade.Id = view.Id;
            viewUpgrade.IncludeRootFolder = view.IncludeRootFolder;
            viewUpgrade.MobileDefaultView = view.MobileDefaultView;
            viewUpgrade.MobileView = view.MobileView;
            viewUpgrade.Name = view.Name;
            viewUpgrade.OpenApplicationExtension = view.OpenApplicationExtension;
            viewUpgrade.OrderedView = view.OrderedView;
            viewUpgrade.Paged = view.Paged;
            // ParentList keeps the source list reference, not the upgrade list that holds this
            // view.
            viewUpgrade.ParentList = view.ParentList;
            viewUpgrade.PersonalView = view.PersonalView;
            viewUpgrade.Query = view.Query;
            viewUpgrade.ReadOnlyView = view.ReadOnlyView;
            viewUpgrade.RecurrenceRowset = view.RecurrenceRowset;
            viewUpgrade.RowLimit = view.RowLimit;
            viewUpgrade.RowLimitExceeded = view.RowLimitExceeded;
            // Scope is flattened to its integer value through an explicit cast.
            viewUpgrade.Scope = (int) view.Scope;
            viewUpgrade.SelectedAllowed = view.SelectedAllowed;
            viewUpgrade.Selected = view.Selected;
            viewUpgrade.ServerRelativeUrl = view.ServerRelativeUrl;
            viewUpgrade.StyleId = view.StyleId;
            viewUpgrade.Title = view.Title;
            viewUpgrade.Toolbar = view.Toolbar;
            viewUpgrade.ToolbarTemplateName = view.ToolbarTemplateName;
            viewUpgrade.ToolbarType = view.ToolbarType;
            viewUpgrade.ViewBody = view.ViewBody;
            viewUpgrade.ViewData = view.ViewData;
            viewUpgrade.ViewEmpty = view.ViewEmpty;
            viewUpgrade.ViewFields = view.ViewFields;
            viewUpgrade.ViewFooter = view.ViewFooter;
            viewUpgrade.ViewHeader = view.ViewHeader;
            viewUpgrade.ViewType = view.ViewType;
            viewUpgrade.WebRelativeUrl = view.WebRelativeUrl;
            return viewUpgrade;
        }

        /// <summary>
        /// Converts one list item, or one list folder, since list folders use this same builder.
        /// Attachments, FieldValues and Properties are passed through by reference.
        /// ModerationInformation and RoleAssignments are rebuilt only when present.
        /// </summary>
        public static UpgradeInternalPBListItem BuildUpgradeInternalPBListItem(InternalPBListItem listItem)
        {
            var listItemUpgrade = new UpgradeInternalPBListItem();
            listItemUpgrade.Attachments = listItem.Attachments;
            listItemUpgrade.DisplayName = listItem.DisplayName;
            listItemUpgrade.FieldValues = listItem.FieldValues;
            // FileSystemObjectType is flattened to its integer value, the same as the other enum
            // members.
            listItemUpgrade.FileSystemObjectType = (int) listItem.FileSystemObjectType;
            listItemUpgrade.HasUniqueRoleAssignments = listItem.HasUniqueRoleAssignments;
            listItemUpgrade.Id = listItem.Id;
            listItemUpgrade.MissingRequiredFields = listItem.MissingRequiredFields;
            // Moderation information is optional. When it is absent the upgrade item has none
            // either.
            if (listItem.ModerationInformation != null)
            {
                listItemUpgrade.ModerationInformation = BuildUpgradeInternalPBModerationInformation(listItem.ModerationInformation);
            }
            listItemUpgrade.Name = listItem.Name;
            listItemUpgrade.OrdinalId = listItem.OrdinalId;
            listItemUpgrade.Properties = listItem.Properties;
            // Role assignments are rebuilt whenever the collection is present and skipped when it
            // is null. HasUniqueRoleAssignments, copied above, is not consulted to decide this.
            if (listItem.RoleAssignments != null)
            {
                listItemUpgrade.RoleAssignments = new List<UpgradeInternalPBRoleAssignment>(listItem.RoleAssignments.Count);
                foreach (var roleAssignment in listItem.RoleAssignments)
                {
                    listItemUpgrade.RoleAssignments.Add(BuildUpgradeInternalPBRoleAssignment(roleAssignment));
                }
            }
            listItemUpgrade.SelectedAllowed = listItem.SelectedAllowed;
            listItemUpgrade.Selected = listItem.Selected;
            listItemUpgrade.WebRelativeFolderUrl = listItem.WebRelativeFolderUrl;
            listItemUpgrade.WebRelativeUrl = listItem.WebRelativeUrl;
            return listItemUpgrade;
        }

        /// <summary>
        /// Role definition bindings are rebuilt as fresh copies for each assignment. The same
        /// definition reached from several assignments therefore becomes several separate upgrade
        /// objects, not one shared instance.
        /// </summary>
        public static UpgradeInternalPBRoleAssignment BuildUpgradeInternalPBRoleAssignment(InternalPBRoleAssignment roleAssignment)
        {
            var roleAssignmentUpgrade = new UpgradeInternalPBRoleAssignment();
            // Only the member's Id and, below, its name are kept. The member object itself is not
            // converted or attached to the upgrade assignment.
            roleAssignmentUpgrade.MemberId = roleAssignment.Member.Id;
            // A member that is neither a user nor a group keeps its Id but gets no MemberName.
            // Member itself must not be null, because the Id read above would throw.
            if (roleAssignment.Member is InternalPBUser)
            {
                roleAssignmentUpgrade.MemberName = ((InternalPBUser) roleAssignment.Member).Name;
            }
            else if (roleAssignment.Member is InternalPBGroup)
            {
                roleAssignmentUpgrade.MemberName = ((InternalPBGroup) roleAssignment.Member).Name;
            }
            // Parent keeps the source object rather than an upgrade counterpart.
            roleAssignmentUpgrade.Parent = roleAssignment.Parent;
            // RoleDefinitionBindings must be non-null. Unlike the optional role collections on
            // webs, lists and items, it is read without a check.
            roleAssignmentUpgrade.RoleDefinitionBindings = new List<UpgradeInternalPBRoleDefinition>(roleAssignment.RoleDefinitionBindings.Count);
            foreach (var serializedRoleDefinition in roleAssignment.RoleDefinitionBindings)
            {
                var roleDefinition = (InternalPBRoleDefinition) serializedRoleDefinition;
                roleAssignmentUpgrade.RoleDefinitionBindings.Add(BuildUpgradeInternalPBRoleDefinition(roleDefinition));
            }
            return roleAssignmentUpgrade;
        }

        /// <summary>
        /// Flattens a role definition: BasePermissions becomes a long through an explicit cast,
        /// RoleType becomes an int, and the remaining members are copied.
        /// </summary>
        public static UpgradeInternalPBRoleDefinition BuildUpgradeInternalPBRoleDefinition(InternalPBRoleDefinition roleDefinition)
        {
            var roleDefinitionUpgrade = new UpgradeInternalPBRoleDefinition();
            roleDefinitionUpgrade.BasePermissions = (long) roleDefinition.BasePermissions;
            roleDefinitionUpgrade.Description = roleDefinition.Description;
            roleDefinitionUpgrade.Id = roleDefinition.Id;
            roleDefinitionUpgrade.Name = roleDefinition.Name;
            roleDefinitionUpgrade.Order = roleDefinition.Order;
            roleDefinitionUpgrade.RoleType = (int) roleDefinition.RoleType;
            return roleDefinitionUpgrade;
        }

        /// <summary>
        /// Only Comment and Status carry over, with Status flattened to its integer value. The
        /// caller checks for null, so the argument here is never null when reached from
        /// BuildUpgradeInternalPBListItem.
        /// </summary>
        public static UpgradeInternalPBModerationInformation BuildUpgradeInternalPBModerationInformation(InternalPBModerationInformation moderationInformation)
        {
            var moderationInformationUpgrade = new UpgradeInternalPBModerationInformation();
            moderationInformationUpgrade.Comment = moderationInformation.Comment;
            moderationInformationUpgrade.Status = (int) moderationInformation.Status;
            return moderationInformationUpgrade;
        }

        /// <summary>
        /// Converts a content type together with its event receivers, field links, fields and
        /// workflow associations. XmlDocuments is passed through as it stands.
        /// </summary>
        public static UpgradeInternalPBContentType BuildUpgradeInternalPBContentType(InternalPBContentType contentType)
        {
            var contentTypeUpgrade = new UpgradeInternalPBContentType();
            contentTypeUpgrade.ContentTypeId = contentType.ContentTypeId;
            contentTypeUpgrade.Description = contentType.Description;
            contentTypeUpgrade.DisplayFormTemplateName = contentType.DisplayFormTemplateName;
            contentTypeUpgrade.DisplayFormUrl = contentType.DisplayFormUrl;
            contentTypeUpgrade.DisplayName = contentType.DisplayName;
            contentTypeUpgrade.DocumentTemplate = contentType.DocumentTemplate;
            contentTypeUpgrade.DocumentTemplateUrl = contentType.DocumentTemplateUrl;
            contentTypeUpgrade.EditFormTemplateName = contentType.EditFormTemplateName;
            contentTypeUpgrade.EditFormUrl = contentType.EditFormUrl;
            // Content type event receivers may be null and are then left null. FieldLinks, Fields
            // and WorkflowAssociations must be present.
            if (contentType.EventReceivers != null)
            {
                contentTypeUpgrade.EventReceivers = new List<UpgradeInternalPBEventReceiverDefinition>(contentType.EventReceivers.Count);
                foreach (var serializedEventReceiver in contentType.EventReceivers)
                {
                    var eventReceiver = (InternalPBEventReceiverDefinition) serializedEventReceiver;
                    contentTypeUpgrade.EventReceivers.Add(BuildUpgradeInternalPBEventReceiverDefinition(eventReceiver));
                }
            }
            // Field links and fields are converted separately. A link and the field it names
            // become two unrelated upgrade objects, and nothing here checks that they match.
            contentTypeUpgrade.FieldLinks = new List<UpgradeInternalPBFieldLink>(contentType.FieldLinks.Count);
            foreach (var serializedFieldLink in contentType.FieldLinks)
            {
                var fieldLink = (InternalPBFieldLink) serializedFieldLink;
                contentTypeUpgrade.FieldLinks.Add(BuildUpgradeInternalPBFieldLink(fieldLink));
            }
            contentTypeUpgrade.Fields = new List<UpgradeInternalPBField>(contentType.Fields.Count);
            foreach (var serializedField in contentType.Fields)
            {
                var field = (InternalPBField) serializedField;
                contentTypeUpgrade.Fields.Add(BuildUpgradeInternalPBField(field));
            }
            contentTypeUpgrade.Group = contentType.Group;
            contentTypeUpgrade.Hidden = contentType.Hidden;
            contentTypeUpgrade.Id = contentType.Id;
            contentTypeUpgrade.Name = contentType.Name;
            contentTypeUpgrade.NewDocumentControl = contentType.NewDocumentControl;
            contentTypeUpgrade.NewFormTemplateName = contentType.NewFormTemplateName;
            contentTypeUpgrade.NewFormUrl = contentType.NewFormUrl;
            // The parent is recorded only by id and name. The parent content type itself is not
            // looked up or converted.
            contentTypeUpgrade.ParentContentTypeId = contentType.ParentContentTypeId;
            contentTypeUpgrade.ParentContentTypeName = contentType.ParentContentTypeName;
            contentTypeUpgrade.ParentListGuid = contentType.ParentListGuid;
            contentTypeUpgrade.ReadOnly = contentType.ReadOnly;
            contentTypeUpgrade.RequireClientRenderingOnNew = contentType.RequireClientRenderingOnNew;
            contentTypeUpgrade.Sealed = contentType.Sealed;
            contentTypeUpgrade.Selected = contentType.Selected;
            contentTypeUpgrade.SelectedAllowed = contentType.SelectedAllowed;
            contentTypeUpgrade.WorkflowAssociations = new List<UpgradeInternalPBWorkflowAssociation>(contentType.WorkflowAssociations.Count);
            foreach (var serializedWorkflowAssociation in contentType.WorkflowAssociations)
            {
                var workflowAssociation = (InternalPBWorkflowAssociation) serializedWorkflowAssociation;
                contentTypeUpgrade.WorkflowAssociations.Add(BuildUpgradeInternalPBWorkflowAssociation(workflowAssociation));
            }
            // XmlDocuments is shared with the source rather than copied.
            contentTypeUpgrade.XmlDocuments = contentType.XmlDocuments;
            return contentTypeUpgrade;
        }

        /// <summary>
        /// Copies a workflow association's settings. AssociationData is passed through as it
        /// stands, and the task and history lists are referenced here only by their titles, not
        /// converted.
        /// </summary>
        public static UpgradeInternalPBWorkflowAssociation BuildUpgradeInternalPBWorkflowAssociation(InternalPBWorkflowAssociation workflow)
        {
            var workflowUpgrade = new UpgradeInternalPBWorkflowAssociation();
            workflowUpgrade.AllowAsyncManualStart = workflow.AllowAsyncManualStart;
            workflowUpgrade.AllowManual = workflow.AllowManual;
            workflowUpgrade.AssociationData = workflow.AssociationData;
            workflowUpgrade.AutoCleanupDays = workflow.AutoCleanupDays;
            workflowUpgrade.AutoStartChange = workflow.AutoStartChange;
            workflowUpgrade.AutoStartCreate = workflow.AutoStartCreate;
            workflowUpgrade.BaseTemplateGuid = workflow.BaseTemplateGuid;
            workflowUpgrade.BaseTemplateName = workflow.BaseTemplateName;
            workflowUpgrade.Description = workflow.Description;
            workflowUpgrade.DisplayName = workflow.DisplayName;
            workflowUpgrade.Enabled = workflow.Enabled;
            workflowUpgrade.HistoryListTitle = workflow.HistoryListTitle;
            workflowUpgrade.Id = workflow.Id;
            workflowUpgrade.LockItem = workflow.LockItem;
            workflowUpgrade.MarkedForDelete = workflow.MarkedForDelete;
            workflowUpgrade.Name = workflow.Name;
            workflowUpgrade.PermissionsManual = workflow.PermissionsManual;
            workflowUpgrade.SelectedAllowed = workflow.SelectedAllowed;
            workflowUpgrade.Selected = workflow.Selected;
            workflowUpgrade.TaskListTitle = workflow.TaskListTitle;
            return workflowUpgrade;
        }

        /// <summary>
        /// Copies each field attribute one for one. SchemaXml and TranslationXml are copied as they
        /// are, with no parsing.
        /// </summary>
        public static UpgradeInternalPBField BuildUpgradeInternalPBField(InternalPBField field)
        {
            var fieldUpgrade = new UpgradeInternalPBField();
            fieldUpgrade.AggregationFunction = field.AggregationFunction;
            fieldUpgrade.AllowDeletion = field.AllowDeletion;
            fieldUpgrade.DefaultFormula = field.DefaultFormula;
            fieldUpgrade.DefaultValue = field.DefaultValue;
            fieldUpgrade.Description = field.Description;
            fieldUpgrade.Direction = field.Direction;
            fieldUpgrade.DisplayName = field.DisplayName;
            fieldUpgrade.DisplaySize = field.DisplaySize;
            fieldUpgrade.Group = field.Group;
            fieldUpgrade.Hidden = field.Hidden;
            fieldUpgrade.Id = field.Id;
            fieldUpgrade.ImeMode = field.ImeMode;
            fieldUpgrade.Indexed = field.Indexed;
            fieldUpgrade.InternalName = field.InternalName;
            fieldUpgrade.Name = field.Name;
            fieldUpgrade.NoCrawl = field.NoCrawl;
            fieldUpgrade.PiAttribute = field.PiAttribute;
            fieldUpgrade.PiTarget = field.PiTarget;
            fieldUpgrade.PrimaryPiAttribute = field.PrimaryPiAttribute;
            fieldUpgrade.PrimaryPiTarget = field.PrimaryPiTarget;
            fieldUpgrade.PushChangesToLists = field.PushChangesToLists;
            fieldUpgrade.ReadOnlyField = field.ReadOnlyField;
            fieldUpgrade.RelatedField = field.RelatedField;
            fieldUpgrade.Required = field.Required;
            fieldUpgrade.SchemaXml = field.SchemaXml;
            fieldUpgrade.Sealed = field.Sealed;
            fieldUpgrade.Selected = field.Selected;
            fieldUpgrade.SelectedAllowed = field.SelectedAllowed;
            fieldUpgrade.ShowInDisplayForm = field.ShowInDisplayForm;
            fieldUpgrade.ShowInEditForm = field.ShowInEditForm;
            fieldUpgrade.ShowInListSettings = field.ShowInListSettings;
            fieldUpgrade.ShowInNewForm = field.ShowInNewForm;
            fieldUpgrade.ShowInVersionHistory = field.ShowInVersionHistory;
            fieldUpgrade.ShowInViewForms = field.ShowInViewForms;
            fieldUpgrade.StaticName = field.StaticName;
            fieldUpgrade.Title = field.Title;
            fieldUpgrade.TranslationXml = field.TranslationXml;
            // Type is the only member flattened to an integer, through an explicit cast.
            fieldUpgrade.Type = (int) field.Type;
            fieldUpgrade.Xpath = field.Xpath;
            return fieldUpgrade;
        }

        /// <summary>
        /// Copies a field link's attributes one for one, with no casts or nested builders.
        /// </summary>
        public static UpgradeInternalPBFieldLink BuildUpgradeInternalPBFieldLink(InternalPBFieldLink fieldLink)
        {
            var fieldLinkUpgrade = new UpgradeInternalPBFieldLink();
            fieldLinkUpgrade.AggregationFunction = fieldLink.AggregationFunction;
            fieldLinkUpgrade.Customization = fieldLink.Customization;
            fieldLinkUpgrade.DisplayName = fieldLink.DisplayName;
            fieldLinkUpgrade.Hidden = fieldLink.Hidden;
            fieldLinkUpgrade.Id = fieldLink.Id;
            fieldLinkUpgrade.Name = fieldLink.Name;
            // The field link members use the spelling PIAttribute and PITarget on both sides,
            // unlike the Pi spelling that the field builder uses.
            fieldLinkUpgrade.PIAttribute = fieldLink.PIAttribute;
            fieldLinkUpgrade.PITarget = fieldLink.PITarget;
            fieldLinkUpgrade.PrimaryPIAttribute = fieldLink.PrimaryPIAttribute;
            fieldLinkUpgrade.PrimaryPITarget = fieldLink.PrimaryPITarget;
            fieldLinkUpgrade.ReadOnly = fieldLink.ReadOnly;
            fieldLinkUpgrade.Required = fieldLink.Required;
            fieldLinkUpgrade.Selected = fieldLink.Selected;
            fieldLinkUpgrade.SelectedAllowed = fieldLink.SelectedAllowed;
            fieldLinkUpgrade.XPath = fieldLink.XPath;
            return fieldLinkUpgrade;
        }

        /// <summary>
        /// Users must be non-null, and each entry must be an InternalPBUser or the cast throws. An
        /// owning group other than the group itself is rebuilt as a separate copy, so the output
        /// graph does not keep shared group identity.
        /// </summary>
        public static UpgradeInternalPBGroup BuildUpgradeInternalPBGroup(InternalPBGroup group)
        {
            var groupUpgrade = new UpgradeInternalPBGroup();
            groupUpgrade.AllowMembersEditMembership = group.AllowMembersEditMembership;
            groupUpgrade.AllowRequestToJoinLeave = group.AllowRequestToJoinLeave;
            groupUpgrade.AutoAcceptRequestToJoinLeave = group.AutoAcceptRequestToJoinLeave;
            groupUpgrade.Description = group.Description;
            groupUpgrade.Id = group.Id;
            groupUpgrade.Name = group.Name;
            groupUpgrade.OnlyAllowMembersViewMembership = group.OnlyAllowMembersViewMembership;
            // An owner that is neither a user nor a group, or a null owner, leaves Owner unset.
            if (group.Owner is InternalPBUser)
            {
                // A user owner is rebuilt as a new upgrade user, separate from any copy of that
                // same user in this group's Users list.
                groupUpgrade.Owner = BuildUpgradeInternalPBUser((InternalPBUser) group.Owner);
            }
            else if (group.Owner is InternalPBGroup)
            {
                // A group can name itself as its owner. Reusing the upgrade object being built
                // keeps the same self-reference in the output and stops endless recursion. Only
                // direct self-ownership is caught: two groups that own each other would still
                // recurse without end.
                if (group.Owner == group) // in SPGroup, SPMember.Owner can return itself for an SPGroup. Therefore, to avoid an infinite loop we need to check for this.
                {
                    groupUpgrade.Owner = groupUpgrade;
                }
                else
                {
                    groupUpgrade.Owner = BuildUpgradeInternalPBGroup((InternalPBGroup) group.Owner);
                }
            }
            groupUpgrade.RequestToJoinLeaveEmailSetting = group.RequestToJoinLeaveEmailSetting;
            groupUpgrade.Users = new List<UpgradeInternalPBUser>(group.Users.Count);
            foreach (var user in group.Users)
            {
                groupUpgrade.Users.Add(BuildUpgradeInternalPBUser((InternalPBUser) user));
            }
            return groupUpgrade;
        }

        /// <summary>
        /// Subfolders recurse with no depth limit, so the folder tree must not contain a cycle.
        /// ParentFolder and ParentWeb are copied as references, not converted.
        /// </summary>
        public static UpgradeInternalPBFolder BuildUpgradeInternalPBFolder(InternalPBFolder folder)
        {
            // Files in this folder are converted before its subfolders, and each subfolder, with
            // its own files and subfolders, is finished before the next one starts.
            var folderUpgrade = new UpgradeInternalPBFolder();
            // ContainingDocumentLibrary is passed through as it stands, like ParentFolder and
            // ParentWeb below.
            folderUpgrade.ContainingDocumentLibrary = folder.ContainingDocumentLibrary;
            folderUpgrade.DisplayName = folder.DisplayName;
            folderUpgrade.Files = new List<UpgradeInternalPBFile>(folder.Files.Count);
            foreach (var serializedFile in folder.Files)
            {
                var file = (InternalPBFile) serializedFile;
                folderUpgrade.Files.Add(BuildUpgradeInternalPBFile(file));
            }
            folderUpgrade.Id = folder.Id;
            folderUpgrade.IsListsFolder = folder.IsListsFolder;
            folderUpgrade.Name = folder.Name;
            folderUpgrade.ParentFolder = folder.ParentFolder;
            folderUpgrade.ParentListId = folder.ParentListId;
            folderUpgrade.ParentWeb = folder.ParentWeb;
            folderUpgrade.SelectedAllowed = folder.SelectedAllowed;
            folderUpgrade.Selected = folder.Selected;
            folderUpgrade.SubFolders = new List<UpgradeInternalPBFolder>(folder.SubFolders.Count);
            foreach (var serializedSubFolder in folder.SubFolders)
            {
                var subFolder = (InternalPBFolder) serializedSubFolder;
                folderUpgrade.SubFolders.Add(BuildUpgradeInternalPBFolder(subFolder));
            }
            folderUpgrade.UniqueContentTypeOrder = folder.UniqueContentTypeOrder;
            folderUpgrade.WebRelativeUrl = folder.WebRelativeUrl;
            folderUpgrade.WelcomePage = folder.WelcomePage;
            return folderUpgrade;
        }

        /// <summary>
        /// Files and each of their versions are rebuilt one by one. Properties is shared with the
        /// source, not copied, and must be non-null, because the replid lookup below reads it.
        /// </summary>
        public static UpgradeInternalPBFile BuildUpgradeInternalPBFile(InternalPBFile file)
        {
            var fileUpgrade = new UpgradeInternalPBFile();
            fileUpgrade.CheckInComment = file.CheckInComment;
            fileUpgrade.DisplayName = file.DisplayName;
            if (file.EventReceivers != null)
            {
                fileUpgrade.EventReceivers = new List<UpgradeInternalPBEventReceiverDefinition>(file.EventReceivers.Count);
                foreach (var serializedEventReceiver in file.EventReceivers)
                {
                    var eventReceiver = (InternalPBEventReceiverDefinition) serializedEventReceiver;
                    fileUpgrade.EventReceivers.Add(BuildUpgradeInternalPBEventReceiverDefinition(eventReceiver));
                }
            }
            fileUpgrade.Id = file.Id;
            // Length, Name and the write-block members are copied as values. This builder does not
            // read the file content itself.
            fileUpgrade.Length = file.Length;
            fileUpgrade.Name = file.Name;
            fileUpgrade.ParentFolder = file.ParentFolder;
            fileUpgrade.Properties = file.Properties;
            fileUpgrade.SelectedAllowed = file.SelectedAllowed;
            fileUpgrade.Selected = file.Selected;
            fileUpgrade.VersionLabel = file.VersionLabel;
            // Versions are built in source order. Each one keeps its own Properties reference and
            // gets no ListItemUniqueId, because the replid lookup below applies only to the file.
            fileUpgrade.Versions = new List<UpgradeInternalPBFileVersion>(file.Versions.Count);
            foreach (var serializedFileVersion in file.Versions)
            {
                var fileVersion = (InternalPBFileVersion) serializedFileVersion;
                fileUpgrade.Versions.Add(BuildUpgradeInternalPBFileVersion(fileVersion));
            }
            fileUpgrade.WebRelativeUrl = file.WebRelativeUrl;
            fileUpgrade.WriteBlock = file.WriteBlock;
            fileUpgrade.WriteBlockPosition = file.WriteBlockPosition;

            // The item's unique id is only recovered from a "vti_replid" property of the form
            // "rid:" followed by a GUID. For example "rid:{0c1d...}" has its four-character prefix
            // stripped before parsing. A missing key, another prefix or text that is not a GUID
            // leaves ListItemUniqueId at its default value and does not fail the file.
            if (file.Properties.ContainsKey("vti_replid"))
            {
                // The cast assumes the stored value is a string. Any other type throws
                // InvalidCastException here, outside the try block, so it aborts the whole build.
                string replid = (string) file.Properties["vti_replid"];
                // The stored value must not be null, since StartsWith is called on it outside the
                // try. The prefix check is case-sensitive, so a value starting with "RID:" is
                // skipped.
                if (replid.StartsWith("rid:"))
                {
                    // Only the GUID parse is guarded. A malformed value is swallowed so that one
                    // bad property does not stop the backup set from converting.
                    try
                    {
                        // Substring(4) drops exactly the four characters of "rid:". A value of
                        // just "rid:" leaves an empty string, which the Guid constructor rejects
                        // with an exception that the catch below ignores.
                        fileUpgrade.ListItemUniqueId = new Guid(replid.Substring(4));
                    }
                    catch
                    {
                    }
                }
            }
            return fileUpgrade;
        }

        /// <summary>
        /// Copies a version's label, size, name, comment, URL and write-block data. Properties is
        /// shared with the source version.
        /// </summary>
        public static UpgradeInternalPBFileVersion BuildUpgradeInternalPBFileVersion(InternalPBFileVersion version)
        {
            var versionUpgrade = new UpgradeInternalPBFileVersion();
            versionUpgrade.CheckInComment = version.CheckInComment;
            versionUpgrade.Length = version.Length;
            versionUpgrade.Name = version.Name;
            versionUpgrade.Properties = version.Properties;
            versionUpgrade.VersionLabel = version.VersionLabel;
            versionUpgrade.WebRelativeUrl = version.WebRelativeUrl;
            versionUpgrade.WriteBlock = version.WriteBlock;
            versionUpgrade.WriteBlockPosition = version.WriteBlockPosition;
            return versionUpgrade;
        }

        /// <summary>
        /// Copies a receiver definition. EventType, HostType and ParentHostType become integers,
        /// and Credential and Data are passed through without conversion.
        /// </summary>
        public static UpgradeInternalPBEventReceiverDefinition BuildUpgradeInternalPBEventReceiverDefinition(InternalPBEventReceiverDefinition receiver)
        {
            var receiverUpgrade = new UpgradeInternalPBEventReceiverDefinition();
            receiverUpgrade.Assembly = receiver.Assembly;
            receiverUpgrade.ContextCollectionId = receiver.ContextCollectionId;
            receiverUpgrade.ContextEventType = receiver.ContextEventType;
            receiverUpgrade.ContextId = receiver.ContextId;
            receiverUpgrade.ContextItemId = receiver.ContextItemId;
            receiverUpgrade.ContextItemUrl = receiver.ContextItemUrl;
            receiverUpgrade.ContextObjectId = receiver.ContextObjectId;
            receiverUpgrade.ContextType = receiver.ContextType;
            receiverUpgrade.Credential = receiver.Credential;
            receiverUpgrade.Data = receiver.Data;
            receiverUpgrade.DisplayName = receiver.DisplayName;
            receiverUpgrade.EventClass = receiver.EventClass;
            receiverUpgrade.EventType = (int) receiver.EventType;
            receiverUpgrade.Filter = receiver.Filter;
            receiverUpgrade.HostId = receiver.HostId;
            receiverUpgrade.HostType = (int) receiver.HostType;
            receiverUpgrade.Id = receiver.Id;
            receiverUpgrade.Name = receiver.Name;
            receiverUpgrade.ParentHostId = receiver.ParentHostId;
            receiverUpgrade.ParentHostType = (int) receiver.ParentHostType;
            receiverUpgrade.SelectedAllowed = receiver.SelectedAllowed;
            receiverUpgrade.Selected = receiver.Selected;
            // SequenceNumber is copied as it stands. Receivers are not sorted by it, so the output
            // order is the source order.
            receiverUpgrade.SequenceNumber = receiver.SequenceNumber;
            return receiverUpgrade;
        }

        /// <summary>
        /// Enum members are stored as their integer values, the same as in every other builder
        /// here.
        /// </summary>
        public static UpgradeInternalPBAlert BuildUpgradeInternalPBAlert(InternalPBAlert alert)
        {
            // Recipients are kept only as the UserId and DynamicRecipient values. No user object
            // is built for an alert.
            var alertUpgrade = new UpgradeInternalPBAlert();
            alertUpgrade.AlertFrequency = (int) alert.AlertFrequency;
            alertUpgrade.AlertTemplateName = alert.AlertTemplateName;
            alertUpgrade.AlertTime = alert.AlertTime;
            alertUpgrade.AlertType = (int) alert.AlertType;
            alertUpgrade.AlwaysNotify = alert.AlwaysNotify;
            alertUpgrade.DisplayName = alert.DisplayName;
            alertUpgrade.DynamicRecipient = alert.DynamicRecipient;
            alertUpgrade.EventType = (int) alert.EventType;
            // EventTypeBitmask is copied directly next to the flattened EventType, so both forms
            // are kept in the output.
            alertUpgrade.EventTypeBitmask = alert.EventTypeBitmask;
            alertUpgrade.Filter = alert.Filter;
            alertUpgrade.Id = alert.Id;
            alertUpgrade.ItemId = alert.ItemId;
            alertUpgrade.ListId = alert.ListId;
            alertUpgrade.MatchId = alert.MatchId;
            alertUpgrade.Name = alert.Name;
            alertUpgrade.Properties = alert.Properties;
            alertUpgrade.SelectedAllowed = alert.SelectedAllowed;
            alertUpgrade.Selected = alert.Selected;
            alertUpgrade.Status = (int) alert.Status;
            alertUpgrade.Title = alert.Title;
            alertUpgrade.UserId = alert.UserId;
            return alertUpgrade;
        }

        /// <summary>
        /// Copies the quota limits as they stand. StorageWarningLevel is not checked against
        /// StorageMaximumLevel.
        /// </summary>
        public static UpgradeInternalPBQuota BuildUpgradeInternalPBQuota(InternalPBQuota quota)
        {
            var quotaUpgrade = new UpgradeInternalPBQuota();
            quotaUpgrade.InvitedUserMaximumLevel = quota.InvitedUserMaximumLevel;
            quotaUpgrade.QuotaId = quota.QuotaId;
            quotaUpgrade.QuotaTemplateName = quota.QuotaTemplateName;
            quotaUpgrade.StorageMaximumLevel = quota.StorageMaximumLevel;
            quotaUpgrade.StorageWarningLevel = quota.StorageWarningLevel;
            return quotaUpgrade;
        }

        /// <summary>
        /// Sets only these seven identity members. A user reached from several places in the graph
        /// becomes several equal but separate upgrade users.
        /// </summary>
        public static UpgradeInternalPBUser BuildUpgradeInternalPBUser(InternalPBUser user)
        {
            var userUpgrade = new UpgradeInternalPBUser();
            userUpgrade.Email = user.Email;
            userUpgrade.Id = user.Id;
            userUpgrade.IsSiteAdmin = user.IsSiteAdmin;
            userUpgrade.LoginName = user.LoginName;
            userUpgrade.Name = user.Name;
            userUpgrade.Notes = user.Notes;
            userUpgrade.Sid = user.Sid;
            return userUpgrade;
        }

        /// <summary>
        /// Copies a feature's identity and selection flags. Site and web features both use this
        /// builder, each producing its own objects.
        /// </summary>
        public static UpgradeInternalPBFeature BuildUpgradeInternalPBFeature(InternalPBFeature feature)
        {
            var featureUpgrade = new UpgradeInternalPBFeature();
            featureUpgrade.DisplayName = feature.DisplayName;
            featureUpgrade.Id = feature.Id;
            featureUpgrade.Name = feature.Name;
            featureUpgrade.SelectedAllowed = feature.SelectedAllowed;
            featureUpgrade.Selected = feature.Selected;
            return featureUpgrade;
        }

        #endregion
    }
}
