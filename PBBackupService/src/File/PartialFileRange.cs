using System.Collections.Generic;
using System.Globalization;

namespace Melretro.Pointbackup.Service.Backup.VSS.File
{
    /// <summary>
    /// A byte range of a partial file that a writer reports as changed.
    /// </summary>
    internal sealed class PartialFileRange
    {
        #region Constructors

        internal PartialFileRange(long offset, long length)
        {
            Offset = offset;
            Length = length;
        }

        #endregion

        #region Properties

        internal long Offset { get; private set; }

        internal long Length { get; private set; }

        #endregion

        #region Methods

        /// <summary>
        /// Reads the ranges of a VSS partial file, "offset:length[,offset:length...]" in bytes, each
        /// number decimal. Null when the text is empty or is not in that form
        /// (a writer may name a ranges file instead).
        /// </summary>
        internal static Queue<PartialFileRange> GetFileRanges(string range)
        {
            if (string.IsNullOrEmpty(range))
            {
                return null;
            }

            var ranges = new Queue<PartialFileRange>();
            foreach (string pair in range.Split(','))
            {
                string[] parts = pair.Split(':');
                long offset, length;
                if (parts.Length != 2 || !TryParse(parts[0], out offset) || !TryParse(parts[1], out length))
                {
                    return null;
                }
                ranges.Enqueue(new PartialFileRange(offset, length));
            }
            return ranges;
        }

        private static bool TryParse(string text, out long value)
        {
            return long.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out value);
        }

        #endregion
    }
}
