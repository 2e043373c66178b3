/*
 * Holds what every VSS request shares. The storage options and backup set root go to the base
 * request; this class adds the backup type, the last full backup set's id and time, and the
 * selected components.
 */
using System;
using System.Collections.Generic;
using Melretro.IO;
using Melretro.Pointbackup.Shared.Service.Management;
using Melretro.Pointbackup.Shared.VSS;

namespace Melretro.Pointbackup.Shared.Service.Backup.VSS
{
    /// <summary>
    /// A request for a VSS operation on the selected components.
    /// </summary>
    [Serializable]
    public abstract class VssRequestConfig : RequestConfig
    {
        /// <summary>
        /// The list is created once and the field is readonly, so the instance never changes and
        /// callers fill it through Components.
        /// </summary>
        private readonly List<VssComponent> components = new List<VssComponent>();

        protected VssRequestConfig(StorageOptions storageOptions, string backupSetRoot)
            : base(storageOptions, backupSetRoot)
        {
        }

        public VssBackupType BackupType { get; set; }

        public Guid LastFullBackupSetId { get; set; }

        public DateTime LastFullBackupSetDateTime { get; set; }

        public IList<VssComponent> Components
        {
            // Returns the live list, not a copy, so adding to it changes the request itself.
            get { return components; }
        }
    }
}
