/*
 * Checks data objects shared across the service: how a backup request derives its set directory
 * from its storage options, AuthToken's argument checks, and how VSS backup configs carry settings
 * from a request into an operation and into a follow-on operation. Two private serializable
 * subclasses supply a concrete backup request and a storage option that reports file-system
 * storage.
 */
using System;
using System.IO;
using Melretro.IO;
using Melretro.Pointbackup.Shared;
using Melretro.Pointbackup.Shared.Service.Backup.VSS;
using Xunit;

namespace Pointbackup.Tests
{
    public class SharedDataTests
    {
        [Serializable]
        private sealed class DiskBackupRequest : BackupSetRequest
        {
            public DiskBackupRequest(StorageOptions storage, string root, string name)
                : base(Guid.NewGuid(), storage, root, name)
            {
            }
        }

        [Serializable]
        private sealed class FileSystemStorageOptions : StorageOptions
        {
            public override StorageDevice StorageType
            {
                get { return StorageDevice.FileSystem; }
            }
        }

        [Fact]
        public void BackupSetDirectoryFollowsTheStorageRules()
        {
            // With null storage options the request reports local disk storage, and its directory
            // is the root combined with the set name.
            var disk = new DiskBackupRequest(null, "backups", "Set1");
            Assert.Equal(Path.Combine("backups", "Set1"), disk.BackupSetDirectory);
            Assert.Equal(StorageDevice.LocalDisk, disk.StorageOptions.StorageType);

            // A mount request has no set directory and throws, and disk storage with an empty root
            // throws too; file-system storage with an empty or null root gives just the set name.
            Assert.Throws<PBException>(() => new MountBackupRequest(Guid.NewGuid()).BackupSetDirectory);
            Assert.Throws<PBException>(() => new DiskBackupRequest(new DiskStorageOptions(), "", "Set1").BackupSetDirectory);
            Assert.Equal("Set1", new DiskBackupRequest(new FileSystemStorageOptions(), "", "Set1").BackupSetDirectory);
            Assert.Equal("Set1", new DiskBackupRequest(new FileSystemStorageOptions(), null, "Set1").BackupSetDirectory);
        }

        [Fact]
        public void AuthTokenRefusesEmptyParts()
        {
            // An empty user name or a null password throws ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => new AuthToken("", "secret"));
            Assert.Throws<ArgumentNullException>(() => new AuthToken("user", null));
            Assert.Equal("DOM\\user", new AuthToken(new System.Net.NetworkCredential("user", "pw", "DOM")).Username);
        }

        [Fact]
        public void DependentVssBackupNeedsUncRootOnFileSystemStorage()
        {
            // Backing up the farm configuration makes the operation need exclusive execution.
            var request = new VssBackupRequestConfig(new FileSystemStorageOptions(), "D:\\Backups") { BackupFarmConfiguration = true };
            var operation = new VssBackupOperationConfig(request, "mgmt", 8000);
            Assert.True(operation.BackupFarmConfiguration);
            Assert.True(operation.NeedsExclusiveExecution);

            // A follow-on config built from the operation rooted at the local path D:\Backups is
            // expected to throw PBException.
            Assert.Throws<PBException>(() => new VssBackupOperationConfig(operation, VssBackupType.Full, "SRV", "Set", Guid.Empty, null, null));

            var uncRequest = new VssBackupRequestConfig(new FileSystemStorageOptions(), "\\\\nas\\backups");
            var full = new VssBackupOperationConfig(uncRequest, "mgmt", 8000);
            var lastFull = Guid.NewGuid();
            // A Differential follow-on built from the operation with the UNC root takes the new
            // server name and the id of the last full set.
            var dependent = new VssBackupOperationConfig(full, VssBackupType.Differential, "SRV2", "Set2", lastFull, "\\\\nas\\backups", "Full1");
            Assert.True(dependent.IsDependentOperation);
            Assert.Equal("SRV2", dependent.BackupServerName);
            Assert.Equal(lastFull, dependent.LastFullBackupSetId);
            // For a Full follow-on the root passed in is not kept: LastFullBackupSetRoot is null.
            Assert.Null(new VssBackupOperationConfig(full, VssBackupType.Full, "SRV2", "Set2", lastFull, "r", "d").LastFullBackupSetRoot);
        }
    }
}
