using System;

namespace Melretro.Pointbackup.Shared.SPWrappers.Live
{
    /// <summary>
    /// A list of the live farm.
    /// </summary>
    [Serializable]
    public class LivePBList : PBList
    {
        public LivePBList(Guid id, LivePBFolder rootFolder)
            : base(id)
        {
            RootFolder = rootFolder;
        }

        public LivePBFolder RootFolder { get; private set; }
    }
}
