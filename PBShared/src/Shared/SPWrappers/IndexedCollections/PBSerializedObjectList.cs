using System;
using System.Collections.Generic;

namespace Melretro.Pointbackup.Shared.SPWrappers.IndexedCollections
{
    /// <summary>
    /// Serializable list of wrapped objects that can also be looked up by object id.
    /// </summary>
    [Serializable]
    public class PBSerializedObjectList<T> : List<T>
        where T : PBSerializedObject
    {
        public bool ContainsKey(Guid id)
        {
            return Exists(item => item.Id == id);
        }

        public T this[Guid id]
        {
            get { return Find(item => item.Id == id); }
        }
    }
}
