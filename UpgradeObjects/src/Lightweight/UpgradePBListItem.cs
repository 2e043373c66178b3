/*
 * Lightweight index entry of a list item. It holds an int OrdinalId within ParentList, its names,
 * its web-relative URL and a permission flag.
 */
using System;

namespace UpgradeObjects.Lightweight
{
    [Serializable]
    public class UpgradePBListItem : UpgradePBSerializedObject
    {
        public int OrdinalId { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string WebRelativeUrl { get; set; }
        public Guid ParentList { get; set; }
        public bool HasUniqueRoleAssignments { get; set; }
    }
}
