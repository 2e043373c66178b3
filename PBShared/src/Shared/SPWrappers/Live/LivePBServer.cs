using System;

namespace Melretro.Pointbackup.Shared.SPWrappers.Live
{
    /// <summary>
    /// A server of the live farm.
    /// </summary>
    [Serializable]
    public class LivePBServer : PBSerializedObject
    {
        public LivePBServer(Guid id)
            : base(id)
        {
        }

        public string Name { get; set; }
    }
}
