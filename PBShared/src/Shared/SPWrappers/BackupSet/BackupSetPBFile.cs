using System;

namespace Melretro.Pointbackup.Shared.SPWrappers.BackupSet
{
    /// <summary>
    /// A file stored in a partial backup set; its content is kept beside the objects, by its id.
    /// </summary>
    [Serializable]
    public class BackupSetPBFile : PBSerializedObject
    {
        public BackupSetPBFile(Guid id, Guid parentFolder, string name, Guid listItemUniqueId, bool hasUniqueRoleAssignments, long length)
            : base(id)
        {
            ParentFolder = parentFolder;
            Name = name;
            ListItemUniqueId = listItemUniqueId;
            HasUniqueRoleAssignments = hasUniqueRoleAssignments;
            Length = length;
        }

        public Guid ParentFolder { get; private set; }
        public string Name { get; private set; }

        /// <summary>
        /// The id of the file's list item; empty when it is not known.
        /// </summary>
        public Guid ListItemUniqueId { get; private set; }

        public bool HasUniqueRoleAssignments { get; private set; }
        public long Length { get; private set; }
    }
}
