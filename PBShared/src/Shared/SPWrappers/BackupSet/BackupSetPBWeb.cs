using System;

namespace Melretro.Pointbackup.Shared.SPWrappers.BackupSet
{
    /// <summary>
    /// A web stored in a partial backup set.
    /// </summary>
    [Serializable]
    public class BackupSetPBWeb : PBSerializedObject
    {
        public BackupSetPBWeb(Guid id, string title, string serverRelativeUrl, bool isRootWeb, Guid? parentWeb)
            : base(id)
        {
            Title = title;
            ServerRelativeUrl = serverRelativeUrl;
            IsRootWeb = isRootWeb;
            ParentWeb = parentWeb;
        }

        public string Title { get; private set; }
        public string ServerRelativeUrl { get; private set; }
        public bool IsRootWeb { get; private set; }

        /// <summary>
        /// The web above this one; null for a root web.
        /// </summary>
        public Guid? ParentWeb { get; private set; }
    }
}
