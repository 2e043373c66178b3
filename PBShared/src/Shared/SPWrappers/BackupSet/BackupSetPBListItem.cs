/*
 * Holds a list item's values as read from a partial backup set. The constructor sets each of them
 * once through private setters and passes the id to PBSerializedObject.
 */
using System;

namespace Melretro.Pointbackup.Shared.SPWrappers.BackupSet
{
    /// <summary>
    /// A list item stored in a partial backup set.
    /// </summary>
    [Serializable]
    public class BackupSetPBListItem : PBSerializedObject
    {
        public BackupSetPBListItem(Guid id, int ordinalId, string name, string displayName, string webRelativeUrl, Guid parentList,
                                   bool hasUniqueRoleAssignments)
            : base(id)
        {
            OrdinalId = ordinalId;
            Name = name;
            DisplayName = displayName;
            WebRelativeUrl = webRelativeUrl;
            // The item refers to its list only by this Guid, so it can be serialized without the
            // list. OrdinalId is a separate int kept beside that Guid id.
            ParentList = parentList;
            HasUniqueRoleAssignments = hasUniqueRoleAssignments;
        }

        public int OrdinalId { get; private set; }
        public string Name { get; private set; }
        public string DisplayName { get; private set; }
        public string WebRelativeUrl { get; private set; }
        public Guid ParentList { get; private set; }
        public bool HasUniqueRoleAssignments { get; private set; }
    }
}
