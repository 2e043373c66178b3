using System;

namespace Melretro.Pointbackup.Shared.SQL
{
    /// <summary>
    /// Where a backup set sits in its media set: the media set id, how many families the set is
    /// striped over, which family this file is, and the file's path.
    /// </summary>
    [Serializable]
    public class MediaFamilyHeader
    {
        #region Fields

        private readonly string _MediaSetId;
        private readonly int _FamilyCount;
        private readonly int _FamilySequenceNumber;
        private readonly string _FilePath;

        #endregion

        #region Constructors

        public MediaFamilyHeader(string mediaSetId, int familyCount, int familySequenceNumber, string filePath)
        {
            _MediaSetId = mediaSetId;
            _FamilyCount = familyCount;
            _FamilySequenceNumber = familySequenceNumber;
            _FilePath = filePath;
        }

        #endregion

        #region Properties

        public string MediaSetId
        {
            get { return _MediaSetId; }
        }

        public int FamilyCount
        {
            get { return _FamilyCount; }
        }

        public int FamilySequenceNumber
        {
            get { return _FamilySequenceNumber; }
        }

        public string FilePath
        {
            get { return _FilePath; }
        }

        #endregion
    }
}
