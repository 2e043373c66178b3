/*
 * Carries the VSS-specific part of an operation's configuration: the backup type, the component
 * list, remote dependencies and the last full backup set that a differential backup builds on. One
 * protected constructor derives it from a request config and copies the request's components into
 * its own list. The other starts from an existing OperationConfig, sets the server and directory
 * names, and marks the operation dependent. Subclasses such as the backup operation config call
 * one of these two constructors.
 */
using System;
using System.Collections.Generic;
using Melretro.Pointbackup.Shared.Service.Management;
using Melretro.Pointbackup.Shared.VSS;

namespace Melretro.Pointbackup.Shared.Service.Backup.VSS
{
    /// <summary>
    /// Runtime base operation config derived from a RequestConfig during a service operation
    /// </summary>
    [Serializable]
    public abstract class VssOperationConfig : OperationConfig
    {
        #region Private Fields

        /// <summary>
        /// The list references are readonly, so callers fill or empty the lists through the
        /// properties but cannot replace them; remoteDependencies starts empty and nothing here
        /// adds to it.
        /// </summary>
        private readonly IList<VssComponent> components = new List<VssComponent>();
        private readonly IList<VssComponentDependency> remoteDependencies = new List<VssComponentDependency>();
        private VssBackupType backupType;
        private bool isDependentOperation;
        private Guid lastFullBackupSetId;
        /// <summary>
        /// Stays at DateTime.MinValue when it is not set, as on the dependent-operation path.
        /// </summary>
        private DateTime lastFullBackupSetDateTime;

        #endregion Private Fields

        #region Properties

        public VssBackupType BackupType
        {
            get { return backupType; }
            set { backupType = value; }
        }

        public IList<VssComponent> Components
        {
            get { return components; }
        }

        public IList<VssComponentDependency> RemoteDependencies
        {
            get { return remoteDependencies; }
        }

        public bool IsDependentOperation
        {
            get { return isDependentOperation; }
            set { isDependentOperation = value; }
        }
        
        public Guid LastFullBackupSetId
        {
            get { return lastFullBackupSetId; }
            set { lastFullBackupSetId = value; }
        }

        public DateTime LastFullBackupSetDateTime
        {
            get { return lastFullBackupSetDateTime; }
            set { lastFullBackupSetDateTime = value; }
        }

        #region STI Support

        public string LastFullBackupSetRoot
        {
            get { return lastFullBackupSetRoot; }
            set { lastFullBackupSetRoot = value; }
        }

        public string LastFullBackupSetDirectoryName
        {
            get { return lastFullBackupSetDirectoryName; }
            set { lastFullBackupSetDirectoryName = value; }
        }

        /// <summary>
        /// Set only for differential dependent operations; otherwise null.
        /// </summary>
        private string lastFullBackupSetRoot;
        private string lastFullBackupSetDirectoryName;

        #endregion STI Support

        #endregion Properties

        #region Constructors

        /// <summary>
        /// The request's components are added one by one into this object's own list, so adding to
        /// or removing from the request's collection later does not change it. isDependentOperation
        /// stays false, and the last-full root and directory name stay null.
        /// </summary>
        protected VssOperationConfig(VssRequestConfig requestConfig, string managementServiceName, int managementServiceTcpPort)
            : base(requestConfig, managementServiceName, managementServiceTcpPort)
        {
            backupType = requestConfig.BackupType;
            lastFullBackupSetId = requestConfig.LastFullBackupSetId;
            lastFullBackupSetDateTime = requestConfig.LastFullBackupSetDateTime;
            foreach (VssComponent component in requestConfig.Components)
            {
                components.Add(component);
            }
        }

        /// <summary>
        /// On this path Components stays empty and LastFullBackupSetDateTime is not set.
        /// </summary>
        protected VssOperationConfig(OperationConfig operationConfig, VssBackupType backupType,
            string backupServerName, string backupSetDirectoryName, Guid lastFullBackupSetId,
            string lastFullBackupSetRoot, string lastFullBackupSetDirectoryName)
            : base(operationConfig)
        {
            this.backupType = backupType;
            BackupServerName = backupServerName;
            BackupSetDirectoryName = backupSetDirectoryName;
            isDependentOperation = true;

            // Only a differential backup keeps the last-full-backup references; for any other type
            // LastFullBackupSetId stays Guid.Empty and the root and directory name stay null, even
            // if the arguments carry values.
            if (BackupType == VssBackupType.Differential)
            {
                LastFullBackupSetId = lastFullBackupSetId;
                LastFullBackupSetRoot = lastFullBackupSetRoot;
                LastFullBackupSetDirectoryName = lastFullBackupSetDirectoryName;
            }
        }

        #endregion Constructors
    }
}
