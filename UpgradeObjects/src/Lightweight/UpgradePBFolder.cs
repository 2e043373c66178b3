/*
 * Lightweight index entry of a folder. It is placed by the Guid ids of its web, list, parent
 * folder and containing document library.
 */
using System;

namespace UpgradeObjects.Lightweight
{
    [Serializable]
    public class UpgradePBFolder : UpgradePBSerializedObject
    {
        public Guid ParentWeb { get; set; }
        public Guid ParentList { get; set; }
        public Guid ParentFolder { get; set; }
        public Guid ContainingDocumentLibrary { get; set; }
        public string Name { get; set; }
        public string WebRelativeUrl { get; set; }
    }
}
