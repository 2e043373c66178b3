/*
 * Lightweight index entry of a file: its parent folder by id, its name, size in bytes and list
 * item link.
 */
using System;

namespace UpgradeObjects.Lightweight
{
    [Serializable]
    public class UpgradePBFile : UpgradePBSerializedObject
    {
        public Guid ParentFolder { get; set; }
        public string Name { get; set; }
        public Guid ListItemUniqueId { get; set; }
        public bool HasUniqueRoleAssignments { get; set; }
        public long Length { get; set; }
    }
}
