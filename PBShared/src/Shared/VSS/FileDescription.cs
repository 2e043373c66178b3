using System;

namespace Melretro.Pointbackup.Shared.VSS
{
    /// <summary>
    /// A folder or file of a component: the folder, the file name or "*", and whether the
    /// subfolders belong to it.
    /// </summary>
    [Serializable]
    public class FileDescription
    {
        public FileDescription(string path, string fileSpecification, bool isRecursive)
        {
            Path = path;
            FileSpecification = fileSpecification;
            IsRecursive = isRecursive;
        }

        public string Path { get; private set; }

        public string FileSpecification { get; private set; }

        public bool IsRecursive { get; private set; }

        /// <summary>
        /// The numbered subfolder of the component's backup folder that holds this entry, or null
        /// when the entry goes straight into the component's folder.
        /// </summary>
        public string ComponentBackupSubdirectory { get; set; }
    }
}
