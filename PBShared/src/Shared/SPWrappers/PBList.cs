using System;

namespace Melretro.Pointbackup.Shared.SPWrappers
{
    /// <summary>
    /// A SharePoint list, either live or read from a backup set.
    /// </summary>
    [Serializable]
    public abstract class PBList : PBSerializedObject
    {
        protected PBList(Guid id)
            : base(id)
        {
        }
    }
}
