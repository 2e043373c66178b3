// Stand-in for the earlier release's data model (outside code that cannot be had): the members
// that the upgrade helper reads from a 1.1 backup set.

using System;
using System.Collections;
using System.Collections.Generic;

namespace Melretro.Pointbackup.Service.Backup.Partial.InternalSPWrappers
{
    /// <summary>
    /// A folder with its files and subfolders. Its parents are referred to by id.
    /// </summary>
    [Serializable]
    public class InternalPBFolder : InternalPBObject
    {
        public Guid ContainingDocumentLibrary { get; set; }
        public List<InternalPBFile> Files { get; set; } = new List<InternalPBFile>();
        public bool IsListsFolder { get; set; }
        public Guid ParentFolder { get; set; }
        public Guid ParentListId { get; set; }
        public Guid ParentWeb { get; set; }
        public List<InternalPBFolder> SubFolders { get; set; } = new List<InternalPBFolder>();
        public List<string> UniqueContentTypeOrder { get; set; }
        public string WebRelativeUrl { get; set; }
        public string WelcomePage { get; set; }
    }

    /// <summary>
    /// A file. WriteBlock, WriteBlockPosition and Length locate its content in
    /// the backup set.
    /// </summary>
    [Serializable]
    public class InternalPBFile : InternalPBObject
    {
        public string CheckInComment { get; set; }
        public List<InternalPBEventReceiverDefinition> EventReceivers { get; set; }
        public long Length { get; set; }
        public Guid ParentFolder { get; set; }
        public Hashtable Properties { get; set; } = new Hashtable();
        public string VersionLabel { get; set; }
        public List<InternalPBFileVersion> Versions { get; set; } = new List<InternalPBFileVersion>();
        public string WebRelativeUrl { get; set; }
        public int WriteBlock { get; set; }
        public long WriteBlockPosition { get; set; }
    }

    /// <summary>
    /// An earlier version of a file, located like the file's content.
    /// </summary>
    [Serializable]
    public class InternalPBFileVersion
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
