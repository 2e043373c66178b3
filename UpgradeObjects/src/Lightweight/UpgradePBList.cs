using System;

namespace UpgradeObjects.Lightweight
{
    /// <summary>
    /// A list with its root folder, when the set holds that folder.
    /// </summary>
    [Serializable]
    public class UpgradePBList : UpgradePBSerializedObject
    {
        public string Title { get; set; }
        public string Description { get; set; }
        public string RootFolderServerRelativeUrl { get; set; }
        public bool Hidden { get; set; }
        public Guid ParentWeb { get; set; }
        public int ListTemplateType { get; set; }
        public bool HasUniqueRoleAssignments { get; set; }
        public UpgradePBFolder RootFolder { get; set; }
    }
}
