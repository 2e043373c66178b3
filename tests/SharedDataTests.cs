using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Melretro.IO;
using Melretro.Pointbackup.Shared;
using Melretro.Pointbackup.Shared.Service.Backup.VSS;
using Melretro.Pointbackup.Shared.SPWrappers.Live;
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

        private static T RoundTrip<T>(T graph)
        {
            var formatter = new BinaryFormatter();
            using (var stream = new MemoryStream())
            {
                formatter.Serialize(stream, graph);
                stream.Position = 0;
                return (T)formatter.Deserialize(stream);
            }
        }

        [Fact]
        public void BackupSetDirectoryFollowsTheStorageRules()
        {
            var disk = new DiskBackupRequest(null, "backups", "Set1");
            Assert.Equal(Path.Combine("backups", "Set1"), disk.BackupSetDirectory);
            Assert.Equal(StorageDevice.LocalDisk, disk.StorageOptions.StorageType);

            Assert.Throws<PBException>(() => new MountBackupRequest(Guid.NewGuid()).BackupSetDirectory);
            Assert.Throws<PBException>(() => new DiskBackupRequest(new DiskStorageOptions(), "", "Set1").BackupSetDirectory);
            Assert.Equal("Set1", new DiskBackupRequest(new FileSystemStorageOptions(), "", "Set1").BackupSetDirectory);
        }

        [Fact]
        public void AuthTokenRefusesEmptyParts()
        {
            Assert.Throws<ArgumentNullException>(() => new AuthToken("", "secret"));
            Assert.Throws<ArgumentNullException>(() => new AuthToken("user", null));
            Assert.Equal("DOM\\user", new AuthToken(new System.Net.NetworkCredential("user", "pw", "DOM")).Username);
        }

        [Fact]
        public void SharedDataSurvivesSerialisation()
        {
            var info = RoundTrip(new FarmGeneralInfo("http://ca:1000", "DOM\\admin", "Farm"));
            Assert.Equal("http://ca:1000", info.CentralAdminUrl);
            Assert.Equal("Farm", info.FarmName);

            var exception = RoundTrip(new PBException("failed", new InvalidOperationException("inner")));
            Assert.Equal("failed", exception.Message);
            Assert.IsType<InvalidOperationException>(exception.InnerException);

            var farmId = Guid.NewGuid();
            var config = new SPConfigurationDatabaseInfo("14.0", farmId);
            var server = new LivePBServer(Guid.NewGuid());
            config.AddServer(server);
            var copy = RoundTrip(config);
            Assert.Equal(farmId, copy.FarmId);
            Assert.True(copy.ContentProverServers.ContainsKey(server.Id));
        }

        [Fact]
        public void DependentVssBackupNeedsUncRootOnFileSystemStorage()
        {
            var request = new VssBackupRequestConfig(new FileSystemStorageOptions(), "D:\\Backups") { BackupFarmConfiguration = true };
            var operation = new VssBackupOperationConfig(request, "mgmt", 8000);
            Assert.True(operation.BackupFarmConfiguration);
            Assert.True(operation.NeedsExclusiveExecution);

            Assert.Throws<PBException>(() => new VssBackupOperationConfig(operation, VssBackupType.Full, "SRV", "Set", Guid.Empty, null, null));

            var uncRequest = new VssBackupRequestConfig(new FileSystemStorageOptions(), "\\\\nas\\backups");
            var full = new VssBackupOperationConfig(uncRequest, "mgmt", 8000);
            var lastFull = Guid.NewGuid();
            var dependent = new VssBackupOperationConfig(full, VssBackupType.Differential, "SRV2", "Set2", lastFull, "\\\\nas\\backups", "Full1");
            Assert.True(dependent.IsDependentOperation);
            Assert.Equal("SRV2", dependent.BackupServerName);
            Assert.Equal(lastFull, dependent.LastFullBackupSetId);
            Assert.Null(new VssBackupOperationConfig(full, VssBackupType.Full, "SRV2", "Set2", lastFull, "r", "d").LastFullBackupSetRoot);
        }

        [Fact]
        public void VssOperationStatusesCarryTheirValues()
        {
            var operation = Guid.NewGuid();
            var start = new DateTime(2026, 1, 2, 3, 4, 5);
            var started = RoundTrip(new VssStartOperationStatus(operation, start, "Set1"));
            Assert.Equal(start, started.StartTime);
            Assert.Equal("Set1", started.BackupSetDirectoryName);
            Assert.Equal(operation, started.OperationGuid);

            var progress = new VssProgressOperationStatus(operation, 100, 40, 10);
            Assert.Equal(40, progress.UncompressedBytes);
            Assert.Equal(start, new VssEndOperationStatus(operation, start).EndTime);
        }
    }
}
