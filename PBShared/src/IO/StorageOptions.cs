using System;

namespace Melretro.IO
{
    /// <summary>
    /// Describes the storage a backup set is written to.
    /// </summary>
    [Serializable]
    public abstract class StorageOptions
    {
        public abstract StorageDevice StorageType { get; }
    }
}
