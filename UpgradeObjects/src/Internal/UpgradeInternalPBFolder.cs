using System;
using System.Collections;
using System.Collections.Generic;

namespace UpgradeObjects.Internal
{
    /// <summary>
    /// Upgrade copy of a folder with its files and subfolders. Its parents are referred to by id.
    /// </summary>
    [Serializable]
    public class UpgradeInternalPBFolder : UpgradeInternalPBObject
    {
        public Guid ContainingDocumentLibrary { get; set; }
        public List<UpgradeInternalPBFile> Files { get; set; }
        public bool IsListsFolder { get; set; }
        public Guid ParentFolder { get; set; }
        public Guid ParentListId { get; set; }
        public Guid ParentWeb { get; set; }
        public List<UpgradeInternalPBFolder> SubFolders { get; set; }
        public List<string> UniqueContentTypeOrder { get; set; }
        public string WebRelativeUrl { get; set; }
        public string WelcomePage { get; set; }
    }

    /// <summary>
    /// Upgrade copy of a file. WriteBlock, WriteBlockPosition and Length locate its content in
    /// the backup set.
    /// </summary>
    [Serializable]
    public class UpgradeInternalPBFile : UpgradeInternalPBObject
    {
        public string CheckInComment { get; set; }
        public List<UpgradeInternalPBEventReceiverDefinition> EventReceivers { get; set; }
        public long Length { get; set; }
        public Guid ListItemUniqueId { get; set; }
        public Guid ParentFolder { get; set; }
        public Hashtable Properties { get; set; }
        public string VersionLabel { get; set; }
        public List<UpgradeInternalPBFileVersion> Versions { get; set; }
        public string WebRelativeUrl { get; set; }
        public int WriteBlock { get; set; }
        public long WriteBlockPosition { get; set; }
    }

    /// <summary>
    /// Upgrade copy of an earlier version of a file, located like the file's content.
    /// </summary>
    [Serializable]
    public class UpgradeInternalPBFileVersion
    {
        public string CheckInComment { get; set; }
        public long Length { get; set; }
        public string Name { get; set; }
        public Hashtable Properties { get; set; }
        public string VersionLabel { get; set; }
        public string WebRelativeUrl { get; set; }
        public int WriteBlock { get; set; }
        public long WriteBlockPosition { get; set; }
    }
}
