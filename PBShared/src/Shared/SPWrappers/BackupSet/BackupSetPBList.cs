/*
 * Holds a list's values as read from a partial backup set. The constructor sets each of them once,
 * since their setters are private, and hands the id to PBList. RootFolder is the only property
 * that stays settable. The constructor leaves it null, so a folder is attached after construction,
 * if at all.
 */
using System;

namespace Melretro.Pointbackup.Shared.SPWrappers.BackupSet
{
    /// <summary>
    /// A list stored in a partial backup set.
    /// </summary>
    [Serializable]
    public class BackupSetPBList : PBList
    {
        public BackupSetPBList(Guid id, string title, string description, string rootFolderServerRelativeUrl, bool hidden,
                               Guid parentWeb, int listTemplateType, bool hasUniqueRoleAssignments)
            : base(id)
        {
            Title = title;
            Description = description;
            RootFolderServerRelativeUrl = rootFolderServerRelativeUrl;
            Hidden = hidden;
            // The parent web is kept as a Guid rather than an object, so serializing the list does
            // not pull the web in with it.
            ParentWeb = parentWeb;
            ListTemplateType = listTemplateType;
            HasUniqueRoleAssignments = hasUniqueRoleAssignments;
        }

        public string Title { get; private set; }
        public string Description { get; private set; }
        public string RootFolderServerRelativeUrl { get; private set; }
        public bool Hidden { get; private set; }
        public Guid ParentWeb { get; private set; }
        public int ListTemplateType { get; private set; }
        public bool HasUniqueRoleAssignments { get; private set; }

        /// <summary>
        /// The list's root folder; null when the set does not hold it.
        /// </summary>
        public BackupSetPBFolder RootFolder { get; set; }
    }
}
