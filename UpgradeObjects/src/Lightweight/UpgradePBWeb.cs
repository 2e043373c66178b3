/*
 * Lightweight index entry of a web. Unlike the Guid parent links of folders and items, ParentWeb
 * is nullable.
 */
using System;

namespace UpgradeObjects.Lightweight
{
    [Serializable]
    public class UpgradePBWeb : UpgradePBSerializedObject
    {
        public string Title { get; set; }
        public string ServerRelativeUrl { get; set; }
        public bool IsRootWeb { get; set; }
        public Guid? ParentWeb { get; set; }
    }
}
