using System;

namespace Melretro.Pointbackup.Shared.SPWrappers.Live
{
    /// <summary>
    /// A database of the live farm and the server that hosts it.
    /// </summary>
    [Serializable]
    public class LivePBDatabase : PBSerializedObject
    {
        public LivePBDatabase(Guid id, string name, LivePBServer server)
            : base(id)
        {
            Name = name;
            Server = server;
        }

        public string Name { get; private set; }

        public LivePBServer Server { get; private set; }
    }
}
