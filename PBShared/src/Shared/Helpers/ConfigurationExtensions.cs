using System.Configuration;

namespace Melretro.Pointbackup.Shared.Helpers
{
    /// <summary>
    /// Reading of configuration values that falls back to a current value.
    /// </summary>
    public static class ConfigurationExtensions
    {
        /// <summary>
        /// The element's value, or null for a missing element.
        /// </summary>
        public static string GetValueOrNull(this KeyValueConfigurationElement element)
        {
            return element == null ? null : element.Value;
        }

        /// <summary>
        /// The value as an int, or fallback when it is null or not an int.
        /// </summary>
        public static int ToInt(this string value, int fallback)
        {
            int result;
            return int.TryParse(value, out result) ? result : fallback;
        }

        /// <summary>
        /// The value, or fallback when it is null or empty.
        /// </summary>
        public static string ToString(this string value, string fallback)
        {
            return string.IsNullOrEmpty(value) ? fallback : value;
        }
    }
}
