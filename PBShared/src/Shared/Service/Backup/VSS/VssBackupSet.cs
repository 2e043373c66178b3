using System;
using System.Collections.Generic;
using Melretro.IO;
using Melretro.Pointbackup.Shared.VSS;

namespace Melretro.Pointbackup.Shared.Service.Backup.VSS
{
    /// <summary>
    /// A VSS backup set as the console lists it: where it is, what wrote it, what it can restore
    /// and the components it holds.
    /// </summary>
    [Serializable]
    public class VssBackupSet : BackupSetRequest
    {
        #region Fields

        private readonly IList<VssComponent> vssComponents = new List<VssComponent>();

        #endregion Fields

        #region Constructors

        public VssBackupSet(Guid backupSetGuid, StorageOptions storageOptions, string backupSetRoot, string backupSetDirectoryName,
                            Version backupSetAssemblyVersion, VssBackupType backupType, bool fullFarmRestoreEligible, bool searchRestoreEligible)
            : base(backupSetGuid, storageOptions, backupSetRoot, backupSetDirectoryName)
        {
            BackupSetAssemblyVersion = backupSetAssemblyVersion;
            BackupType = backupType;
            FullFarmRestoreEligible = fullFarmRestoreEligible;
            SearchRestoreEligible = searchRestoreEligible;
        }

        #endregion Constructors

        #region Properties

        public Version BackupSetAssemblyVersion { get; private set; }

        public VssBackupType BackupType { get; private set; }

        public bool FullFarmRestoreEligible { get; private set; }

        public bool SearchRestoreEligible { get; private set; }

        /// <summary>
        /// The components of every pass of the set (full and differential).
        /// </summary>
        public IList<VssComponent> VssComponents
        {
            get { return vssComponents; }
        }

        #endregion Properties
    }
}
