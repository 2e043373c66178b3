using System;

namespace Melretro.Pointbackup.Shared
{
    /// <summary>
    /// Base of every serializable SharePoint object wrapper, live or read from a backup set.
    /// </summary>
    [Serializable]
    public abstract class PBSerializedObject
    {
        protected PBSerializedObject(Guid id)
        {
            Id = id;
        }

        public Guid Id { get; private set; }
    }
}
