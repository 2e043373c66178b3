using System;
using System.IO;
using System.Text;

namespace Melretro.Pointbackup.Service.Backup.VSS.File
{
    /// <summary>
    /// The header every VSS backup file (.pb) starts with; the copier's content follows it (see
    /// FileCopier). Layout: an Int32 (little-endian) N, the length of the rest of the header, then N
    /// bytes written by BinaryWriter (UTF-8, strings prefixed by their 7-bit encoded length): Int32
    /// format version (1), SourceDirectory, FileName, WriterId (16 bytes, Guid.ToByteArray),
    /// ComponentName, IsPartial (1 byte), Ranges ("" unless partial).
    /// </summary>
    internal sealed class VssFileHeader
    {
        #region Constants

        private const int FormatVersion = 1;

        #endregion

        #region Constructors

        /// <summary>
        /// Describes the file fileName in sourceDirectory (the exposed snapshot's folder), of the
        /// component (Guid.Empty for a non-writer component).
        /// </summary>
        internal VssFileHeader(string sourceDirectory, string fileName, Guid writerId, string componentName, bool isPartial)
        {
            SourceDirectory = sourceDirectory;
            FileName = fileName;
            WriterId = writerId;
            ComponentName = componentName;
            IsPartial = isPartial;
        }

        #endregion

        #region Properties

        internal string SourceDirectory { get; private set; }

        internal string FileName { get; private set; }

        internal Guid WriterId { get; private set; }

        internal string ComponentName { get; private set; }

        internal bool IsPartial { get; private set; }

        /// <summary>
        /// For a partial file, the ranges ("offset:length,...") whose bytes the content holds, in
        /// that order.
        /// </summary>
        internal string Ranges { get; set; }

        internal string SourceFilePath
        {
            get { return Path.Combine(SourceDirectory, FileName); }
        }

        #endregion

        #region Methods

        /// <summary>
        /// The header's bytes, length prefix included.
        /// </summary>
        internal byte[] ToArray()
        {
            using (var body = new MemoryStream())
            {
                using (var writer = new BinaryWriter(body, Encoding.UTF8, true))
                {
                    writer.Write(FormatVersion);
                    writer.Write(SourceDirectory ?? string.Empty);
                    writer.Write(FileName ?? string.Empty);
                    writer.Write(WriterId.ToByteArray());
                    writer.Write(ComponentName ?? string.Empty);
                    writer.Write(IsPartial);
                    writer.Write(Ranges ?? string.Empty);
                }
                var header = new byte[4 + body.Length];
                BitConverter.GetBytes((int)body.Length).CopyTo(header, 0);
                body.ToArray().CopyTo(header, 4);
                return header;
            }
        }

        #endregion
    }
}
