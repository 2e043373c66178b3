using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melretro.IO.Compression;

namespace Melretro.Pointbackup.Service.Backup.VSS.File
{
    /// <summary>
    /// Writes the backup files (.pb) of a component's files: the VssFileHeader, then the content
    /// through the operation's copier.
    /// </summary>
    internal static class FileCopyHelper
    {
        /// <summary>
        /// Backs up the whole file the header names into destinationDirectory\backupFileName.
        /// </summary>
        internal static void CopyFileForComponent(FileCopier copier, VssFileHeader header, string destinationDirectory, string backupFileName)
        {
            copier.CopyFile(header.SourceFilePath, Path.Combine(destinationDirectory, backupFileName), header.ToArray(), null);
        }

        /// <summary>
        /// Backs up only the ranges of the file the header names into
        /// destinationDirectory\rangesFileName; the header records the ranges.
        /// </summary>
        internal static void CopyPartialFileForComponent(FileCopier copier, VssFileHeader header, string destinationDirectory, string rangesFileName, string range)
        {
            Queue<PartialFileRange> ranges = PartialFileRange.GetFileRanges(range);
            header.Ranges = range;
            copier.CopyFile(header.SourceFilePath, Path.Combine(destinationDirectory, rangesFileName), header.ToArray(),
                            ranges.Select(r => new KeyValuePair<long, long>(r.Offset, r.Length)).ToList());
        }
    }
}
