using System;

namespace Melretro.Pointbackup.Shared.SPWrappers.BackupSet
{
    /// <summary>
    /// A folder stored in a partial backup set. ParentList and ContainingDocumentLibrary are empty
    /// for a folder that is not in a list.
    /// </summary>
    [Serializable]
    public class BackupSetPBFolder : PBSerializedObject
    {
        public BackupSetPBFolder(Guid id, Guid parentWeb, Guid parentList, Guid parentFolder, Guid containingDocumentLibrary,
                                 string name, string webRelativeUrl)
            : base(id)
        {
            ParentWeb = parentWeb;
            ParentList = parentList;
            ParentFolder = parentFolder;
            ContainingDocumentLibrary = containingDocumentLibrary;
            Name = name;
            WebRelativeUrl = webRelativeUrl;
        }

        public Guid ParentWeb { get; private set; }
        public Guid ParentList { get; private set; }
        public Guid ParentFolder { get; private set; }
        public Guid ContainingDocumentLibrary { get; private set; }
        public string Name { get; private set; }
        public string WebRelativeUrl { get; private set; }
    }
}
