using System;

namespace Melretro.Pointbackup.Shared.VSS
{
    /// <summary>
    /// A file that a writer reported as partially changed, with the byte ranges backed up.
    /// </summary>
    [Serializable]
    public class PartialFileInfo
    {
        public PartialFileInfo(string fileName, string metadata, string path, string range)
        {
            FileName = fileName;
            Metadata = metadata;
            Path = path;
            Range = range;
        }

        public string FileName { get; private set; }

        public string Metadata { get; private set; }

        public string Path { get; private set; }

        public string Range { get; private set; }
    }
}
