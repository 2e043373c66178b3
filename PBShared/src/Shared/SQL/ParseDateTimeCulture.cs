using System;
using System.Globalization;

namespace Melretro.Pointbackup.Shared.SQL
{
    /// <summary>
    /// Reads back a date that was turned into text with DateTime.ToString(), whichever culture
    /// wrote it: the thread's culture first, then its UI culture, then the invariant culture.
    /// </summary>
    public sealed class ParseDateTimeCulture
    {
        #region Static Variables

        private static readonly ParseDateTimeCulture _Instance = new ParseDateTimeCulture();

        public static ParseDateTimeCulture Instance
        {
            get { return _Instance; }
        }

        #endregion Static Variables

        private ParseDateTimeCulture()
        {
        }

        #region Methods

        /// <summary>
        /// Throws FormatException when no culture reads the text.
        /// </summary>
        public DateTime parseDateTimeCulture(string value)
        {
            DateTime result;
            foreach (var culture in new[] { CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture, CultureInfo.InvariantCulture })
            {
                if (DateTime.TryParse(value, culture, DateTimeStyles.None, out result))
                {
                    return result;
                }
            }
            throw new FormatException(string.Format("'{0}' is not a date in the current or the invariant culture.", value));
        }

        #endregion Methods
    }
}
