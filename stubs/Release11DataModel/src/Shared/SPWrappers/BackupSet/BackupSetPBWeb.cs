// Stand-in for the earlier release's data model (outside code that cannot be had): the members
// that the upgrade helper reads from a 1.1 repository row.

using System;
using Melretro.Pointbackup.Service.Backup.Partial.InternalSPWrappers;

namespace Melretro.Pointbackup.Shared.SPWrappers.BackupSet
{
    /// <summary>
    /// A web of a partial backup set, as a restore names it.
    /// </summary>
    [Serializable]
    public class BackupSetPBWeb : PBSerializedObject
    {
        public bool IsRootWeb { get; set; }
        public Guid? ParentWeb { get; set; }
        public string ServerRelativeUrl { get; set; }
        public string Title { get; set; }
    }

    /// <summary>
    /// A list of a partial backup set, with its root folder when the set holds it.
    /// </summary>
    [Serializable]
    public class BackupSetPBList : PBSerializedObject
    {
        public string Description { get; set; }
        public bool HasUniqueRoleAssignments { get; set; }
        public bool Hidden { get; set; }
        public SPListTemplateType ListTemplateType { get; set; }
        public Guid ParentWeb { get; set; }
        public BackupSetPBFolder RootFolder { get; set; }
        public string RootFolderServerRelativeUrl { get; set; }
        public string Title { get; set; }
    }

    /// <summary>
    /// A folder of a partial backup set.
    /// </summary>
    [Serializable]
    public class BackupSetPBFolder : PBSerializedObject
    {
        public Guid ContainingDocumentLibrary { get; set; }
        public string Name { get; set; }
        public Guid ParentFolder { get; set; }
        public Guid ParentList { get; set; }
        public Guid ParentWeb { get; set; }
        public string WebRelativeUrl { get; set; }
    }

    /// <summary>
    /// A file of a partial backup set.
    /// </summary>
    [Serializable]
    public class BackupSetPBFile : PBSerializedObject
    {
        public bool HasUniqueRoleAssignments { get; set; }
        public long Length { get; set; }
        public Guid ListItemUniqueId { get; set; }
        public string Name { get; set; }
        public Guid ParentFolder { get; set; }
    }

    /// <summary>
    /// A list item of a partial backup set.
    /// </summary>
    [Serializable]
    public class BackupSetPBListItem : PBSerializedObject
    {
        public string DisplayName { get; set; }
        public bool HasUniqueRoleAssignments { get; set; }
        public string Name { get; set; }
        public int OrdinalId { get; set; }
        public Guid ParentList { get; set; }
        public string WebRelativeUrl { get; set; }
    }
}
