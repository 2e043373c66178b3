using System;

namespace Melretro.Pointbackup.Service.Backup
{
    /// <summary>
    /// Constants of the backup service.
    /// </summary>
    internal static class Constants
    {
        /// <summary>
        /// The version of this service (its assembly version), written into every backup set it
        /// makes; readers choose the set's layout by it.
        /// </summary>
        internal static readonly Version ServiceCurrentVersion = typeof(Constants).Assembly.GetName().Version;
    }
}
