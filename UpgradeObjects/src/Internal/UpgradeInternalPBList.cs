/*
 * Holds serializable data for a list and its parts: views, items, moderation state, content types,
 * workflow associations, fields, field links and event receiver definitions. The classes have only
 * public get/set auto-properties and no logic. A list contains its views, items, fields and
 * content types directly as nested objects. Links back up the tree, and to the root folder, are
 * kept as Guid ids instead. Every class except the moderation information derives from
 * UpgradeInternalPBObject. No list or Hashtable property has an initializer, so each one stays
 * null until a caller assigns it, and code that reads these objects must allow for null rather
 * than an empty collection.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace UpgradeObjects.Internal
{
    /// <summary>
    /// Upgrade copy of a list with its items, views and schema. Its web and root folder are
    /// referred to by id. Enums are carried as their integer values.
    /// </summary>
    [Serializable]
    public class UpgradeInternalPBList : UpgradeInternalPBObject
    {
        public string AlertTemplate { get; set; }
        public bool AllowDeletion { get; set; }
        public bool AllowEveryoneViewItems { get; set; }
        public bool AllowMultiResponses { get; set; }
        /// <summary>
        /// A 64-bit long keeps the whole permission mask, and narrowing it to int would drop the
        /// upper 32 bits.
        /// </summary>
        public long AnonymousPermMask64 { get; set; }
        public int BaseTemplate { get; set; }
        public int BaseType { get; set; }
        /// <summary>
        /// Null until assigned, like every collection here; ContentTypesEnabled is a separate flag
        /// and does not fill or clear this list.
        /// </summary>
        public List<UpgradeInternalPBContentType> ContentTypes { get; set; }
        public bool ContentTypesEnabled { get; set; }
        public Guid DefaultContentApprovalWorkflowId { get; set; }
        public int DefaultItemOpen { get; set; }
        public string Description { get; set; }
        public string Direction { get; set; }
        public string DocumentTemplateUrl { get; set; }
        public int DraftVersionVisibility { get; set; }
        public string EmailAlias { get; set; }
        public bool EnableAssignToEmail { get; set; }
        public bool EnableAttachments { get; set; }
        public bool EnableDeployingList { get; set; }
        public bool EnableDeployWithDependentList { get; set; }
        public bool EnableFolderCreation { get; set; }
        public bool EnableMinorVersions { get; set; }
        public bool EnableModeration { get; set; }
        public bool EnableSchemaCaching { get; set; }
        public bool EnableSyndication { get; set; }
        public bool EnableVersioning { get; set; }
        public List<UpgradeInternalPBEventReceiverDefinition> EventReceivers { get; set; }
        public string EventSinkAssembly { get; set; }
        public string EventSinkClass { get; set; }
        public string EventSinkData { get; set; }
        public List<UpgradeInternalPBField> Fields { get; set; }
        /// <summary>
        /// Folders and Items share the element type UpgradeInternalPBListItem, so the type does not
        /// tell a folder from an item; each entry's FileSystemObjectType integer holds that kind.
        /// </summary>
        public List<UpgradeInternalPBListItem> Folders { get; set; }
        public bool ForceCheckout { get; set; }
        public bool HasUniqueRoleAssignments { get; set; }
        public bool Hidden { get; set; }
        public bool IrmEnabled { get; set; }
        public bool IrmExpire { get; set; }
        public bool IrmReject { get; set; }
        public List<UpgradeInternalPBListItem> Items { get; set; }
        public int MajorVersionLimit { get; set; }
        public int MajorWithMinorVersionsLimit { get; set; }
        public bool MultipleDataList { get; set; }
        public bool NoCrawl { get; set; }
        public bool OnQuickLaunch { get; set; }
        public bool Ordered { get; set; }
        /// <summary>
        /// The web is kept both as an id and as a URL, and nothing in this class keeps the two
        /// consistent with each other.
        /// </summary>
        public Guid ParentWeb { get; set; }
        public string ParentWebUrl { get; set; }
        public int ReadSecurity { get; set; }
        public bool RequestAccessEnabled { get; set; }
        public List<UpgradeInternalPBRoleAssignment> RoleAssignments { get; set; }
        public Guid RootFolder { get; set; }
        /// <summary>
        /// Server-relative and web-relative forms of the root folder URL are stored side by side;
        /// neither is derived from the other here.
        /// </summary>
        public string RootFolderServerRelativeUrl { get; set; }
        public string RootFolderWebRelativeUrl { get; set; }
        public string SendToLocationName { get; set; }
        public string SendToLocationUrl { get; set; }
        public bool ShowUser { get; set; }
        public Guid TemplateFeatureId { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// Views are nested objects, and each view links back to this list through its ParentList
        /// Guid. The graph therefore holds a list-to-view reference and a view-to-list id, with no
        /// reference cycle.
        /// </summary>
        public List<UpgradeInternalPBView> Views { get; set; }
        public List<UpgradeInternalPBWorkflowAssociation> WorkflowAssociations { get; set; }
        public int WriteSecurity { get; set; }
    }

    /// <summary>
    /// Upgrade copy of a list view.
    /// </summary>
    [Serializable]
    public class UpgradeInternalPBView : UpgradeInternalPBObject
    {
        public string Aggregations { get; set; }
        public string AggregationStatus { get; set; }
        public string BaseViewId { get; set; }
        /// <summary>
        /// A full nested copy of the content type, not an id, so each view carries its own copy.
        /// </summary>
        public UpgradeInternalPBContentType ContentType { get; set; }
        public bool DefaultView { get; set; }
        public bool DefaultViewForContentType { get; set; }
        public bool EditorModified { get; set; }
        public string Formats { get; set; }
        public string GroupByFooter { get; set; }
        public string GroupByHeader { get; set; }
        public bool Hidden { get; set; }
        public bool IncludeRootFolder { get; set; }
        public bool MobileDefaultView { get; set; }
        public bool MobileView { get; set; }
        public string OpenApplicationExtension { get; set; }
        public bool OrderedView { get; set; }
        public bool Paged { get; set; }
        public Guid ParentList { get; set; }
        public bool PersonalView { get; set; }
        public string Query { get; set; }
        public bool ReadOnlyView { get; set; }
        public bool RecurrenceRowset { get; set; }
        /// <summary>
        /// An unsigned int can't hold a negative limit, and it spans 0 to 4,294,967,295. A value
        /// above 2,147,483,647 does not fit in an int, so converting it to int needs a range check.
        /// </summary>
        public uint RowLimit { get; set; }
        public string RowLimitExceeded { get; set; }
        public int Scope { get; set; }
        public string ServerRelativeUrl { get; set; }
        public string StyleId { get; set; }
        public string Title { get; set; }
        public string Toolbar { get; set; }
        public string ToolbarTemplateName { get; set; }
        public string ToolbarType { get; set; }
        public string ViewBody { get; set; }
        public string ViewData { get; set; }
        public string ViewEmpty { get; set; }
        /// <summary>
        /// Field names as strings; List keeps them in the order they were added.
        /// </summary>
        public List<string> ViewFields { get; set; }
        public string ViewFooter { get; set; }
        public string ViewHeader { get; set; }
        public string ViewType { get; set; }
        public string WebRelativeUrl { get; set; }
    }

    /// <summary>
    /// Upgrade copy of a list item, or of a list folder stored as an item.
    /// </summary>
    [Serializable]
    public class UpgradeInternalPBListItem : UpgradeInternalPBObject
    {
        public List<string> Attachments { get; set; }
        /// <summary>
        /// A Hashtable types its keys and values as object, so a reader must cast each value to the
        /// type that was stored.
        /// </summary>
        public Hashtable FieldValues { get; set; }
        public int FileSystemObjectType { get; set; }
        public bool HasUniqueRoleAssignments { get; set; }
        public bool MissingRequiredFields { get; set; }
        /// <summary>
        /// Null when no moderation state was recorded; the class has no base type and no id of its
        /// own.
        /// </summary>
        public UpgradeInternalPBModerationInformation ModerationInformation { get; set; }
        public int OrdinalId { get; set; }
        public Hashtable Properties { get; set; }
        public List<UpgradeInternalPBRoleAssignment> RoleAssignments { get; set; }
        public string WebRelativeFolderUrl { get; set; }
        public string WebRelativeUrl { get; set; }
    }

    /// <summary>
    /// Upgrade copy of a list item's moderation state.
    /// </summary>
    [Serializable]
    public class UpgradeInternalPBModerationInformation
    {
        public string Comment { get; set; }
        /// <summary>
        /// The moderation status is kept as its integer value.
        /// </summary>
        public int Status { get; set; }
    }

    /// <summary>
    /// Upgrade copy of a content type.
    /// </summary>
    [Serializable]
    public class UpgradeInternalPBContentType : UpgradeInternalPBObject
    {
        /// <summary>
        /// The content type id is a string, unlike the Guid ids used for parent lists and webs.
        /// </summary>
        public string ContentTypeId { get; set; }
        public string Description { get; set; }
        public string DisplayFormTemplateName { get; set; }
        public string DisplayFormUrl { get; set; }
        public string DocumentTemplate { get; set; }
        public string DocumentTemplateUrl { get; set; }
        public string EditFormTemplateName { get; set; }
        public string EditFormUrl { get; set; }
        public List<UpgradeInternalPBEventReceiverDefinition> EventReceivers { get; set; }
        public List<UpgradeInternalPBFieldLink> FieldLinks { get; set; }
        public List<UpgradeInternalPBField> Fields { get; set; }
        public string Group { get; set; }
        public bool Hidden { get; set; }
        public string NewDocumentControl { get; set; }
        public string NewFormTemplateName { get; set; }
        public string NewFormUrl { get; set; }
        public string ParentContentTypeId { get; set; }
        public string ParentContentTypeName { get; set; }
        /// <summary>
        /// Links the content type to its list by id, even when the list already holds it in
        /// ContentTypes.
        /// </summary>
        public Guid ParentListGuid { get; set; }
        public bool ReadOnly { get; set; }
        public bool RequireClientRenderingOnNew { get; set; }
        public bool Sealed { get; set; }
        public List<UpgradeInternalPBWorkflowAssociation> WorkflowAssociations { get; set; }
        /// <summary>
        /// Each XML document is carried as one string.
        /// </summary>
        public List<string> XmlDocuments { get; set; }
    }

    /// <summary>
    /// Upgrade copy of a workflow association.
    /// </summary>
    [Serializable]
    public class UpgradeInternalPBWorkflowAssociation : UpgradeInternalPBObject
    {
        public bool AllowAsyncManualStart { get; set; }
        public bool AllowManual { get; set; }
        public string AssociationData { get; set; }
        public int AutoCleanupDays { get; set; }
        public bool AutoStartChange { get; set; }
        public bool AutoStartCreate { get; set; }
        public Guid BaseTemplateGuid { get; set; }
        public string BaseTemplateName { get; set; }
        public string Description { get; set; }
        public bool Enabled { get; set; }
        public string HistoryListTitle { get; set; }
        public bool LockItem { get; set; }
        public bool MarkedForDelete { get; set; }
        /// <summary>
        /// A 64-bit long, so the full permission mask fits without narrowing.
        /// </summary>
        public long PermissionsManual { get; set; }
        public string TaskListTitle { get; set; }
    }

    /// <summary>
    /// Upgrade copy of a field.
    /// </summary>
    [Serializable]
    public class UpgradeInternalPBField : UpgradeInternalPBObject
    {
        public string AggregationFunction { get; set; }
        /// <summary>
        /// A nullable bool has three states, so null ("not recorded") stays distinct from false;
        /// the ShowIn properties below use the same three states.
        /// </summary>
        public bool? AllowDeletion { get; set; }
        public string DefaultFormula { get; set; }
        public string DefaultValue { get; set; }
        public string Description { get; set; }
        public string Direction { get; set; }
        public string DisplaySize { get; set; }
        public string Group { get; set; }
        public bool Hidden { get; set; }
        public string ImeMode { get; set; }
        public bool Indexed { get; set; }
        public string InternalName { get; set; }
        public bool NoCrawl { get; set; }
        public string PiAttribute { get; set; }
        public string PiTarget { get; set; }
        public string PrimaryPiAttribute { get; set; }
        public string PrimaryPiTarget { get; set; }
        public bool PushChangesToLists { get; set; }
        public bool ReadOnlyField { get; set; }
        public string RelatedField { get; set; }
        public bool Required { get; set; }
        public string SchemaXml { get; set; }
        public bool Sealed { get; set; }
        public bool? ShowInDisplayForm { get; set; }
        public bool? ShowInEditForm { get; set; }
        public bool? ShowInListSettings { get; set; }
        public bool? ShowInNewForm { get; set; }
        public bool? ShowInVersionHistory { get; set; }
        public bool? ShowInViewForms { get; set; }
        public string StaticName { get; set; }
        public string Title { get; set; }
        public string TranslationXml { get; set; }
        /// <summary>
        /// The field type is kept as its integer value.
        /// </summary>
        public int Type { get; set; }
        public string Xpath { get; set; }
    }

    /// <summary>
    /// Upgrade copy of a content type's field link.
    /// </summary>
    [Serializable]
    public class UpgradeInternalPBFieldLink : UpgradeInternalPBObject
    {
        public string AggregationFunction { get; set; }
        public string Customization { get; set; }
        public bool Hidden { get; set; }
        public string PIAttribute { get; set; }
        public string PITarget { get; set; }
        public string PrimaryPIAttribute { get; set; }
        public string PrimaryPITarget { get; set; }
        public bool ReadOnly { get; set; }
        public bool Required { get; set; }
        public string XPath { get; set; }
    }

    /// <summary>
    /// Upgrade copy of an event receiver definition. Enums are carried as their integer values.
    /// </summary>
    [Serializable]
    public class UpgradeInternalPBEventReceiverDefinition : UpgradeInternalPBObject
    {
        public string Assembly { get; set; }
        /// <summary>
        /// Each Context value is kept as a Guid, except ContextItemId, which is an int, and
        /// ContextItemUrl, which is a string.
        /// </summary>
        public Guid ContextCollectionId { get; set; }
        public Guid ContextEventType { get; set; }
        public Guid ContextId { get; set; }
        public int ContextItemId { get; set; }
        public string ContextItemUrl { get; set; }
        public Guid ContextObjectId { get; set; }
        public Guid ContextType { get; set; }
        public int Credential { get; set; }
        public string Data { get; set; }
        public string EventClass { get; set; }
        /// <summary>
        /// The event type is kept as its integer value, so one integer must map back to exactly one
        /// event kind on restore.
        /// </summary>
        public int EventType { get; set; }
        public string Filter { get; set; }
        public Guid HostId { get; set; }
        /// <summary>
        /// HostType and ParentHostType pair with HostId and ParentHostId, so each host id has its
        /// kind stored next to it.
        /// </summary>
        public int HostType { get; set; }
        public Guid ParentHostId { get; set; }
        public int ParentHostType { get; set; }
        /// <summary>
        /// The integer order of this receiver among receivers for the same event.
        /// </summary>
        public int SequenceNumber { get; set; }
    }
}
