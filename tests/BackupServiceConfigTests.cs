/*
 * Checks how BackupServiceConfig reads, merges, saves and copies its settings. A helper writes
 * each test's key/value pairs into a throwaway appSettings file and loads it through ReadValues,
 * so most tests start from the known Settings table. The tests then inspect the typed properties
 * after parsing, clamping, SyncValues, CopyTo or a WriteValues round trip. WriteValues and the
 * parameterless ReadValues use the test host's own config file, so the constructor snapshots that
 * file and Dispose restores or deletes it after every test. One test loads the saved file in a
 * second application domain and makes a real WCF echo call under a zero SOA timeout.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using Melretro.Pointbackup.Shared.Service;
using Melretro.Pointbackup.Shared.Service.Backup;
using Melretro.Pointbackup.Soa.Wcf;
using Xunit;

namespace Pointbackup.Tests
{
    /// <summary>
    /// The backup service settings. WriteValues saves to the config file of the running
    /// program (the test host), so these tests share a collection with the WcfBroker tests, which
    /// read that file, and put it back as it was.
    /// </summary>
    [Collection("ExeConfig")]
    public class BackupServiceConfigTests : IDisposable
    {
        /// <summary>
        /// Provider GUIDs for the two volume entries in vssProvidersConfig. The second one is
        /// written wrapped in braces, so the test shows that both forms parse to the same Guid.
        /// </summary>
        private const string ProviderC = "b5946137-7b9f-4925-af80-51abd60b20d5";
        private const string ProviderD = "3f900f90-00e9-440e-873a-96ca5eb079e5";

        /// <summary>
        /// Shared input that tests pass straight to Read, or copy first when they add a key, so it
        /// is never changed. It mixes plain values with out-of-range ones (0 concurrent operations,
        /// a huge copier buffer, 40 list threads). It also holds a lower-case folder name, a volume
        /// map whose second entry has odd spacing, case and braces, and an unparsable timeout.
        /// </summary>
        private static readonly Dictionary<string, string> Settings = new Dictionary<string, string>
        {
            { "debug", "true" },
            { "sqlQueryTimeout", "120" },
            { "managementServiceTcpPort", "9100" },
            { "backupServiceTcpPort", "9101" },
            { "prevalenceFlushAfterCommand", "true" },
            { "managementService", "mgmt01" },
            { "maxNumberConcurrentOperations", "0" },
            { "writeBlockSize", "2097152" },
            { "sendStatus", "false" },
            { "engineThreadPriority", "lowest" },
            { "fileCopierBufferSize", "99999999" },
            { "numListBackupThreads", "40" },
            { "soaTimeoutSeconds", "120" },
            { "backupFarmConfig", "false" },
            { "backupServiceVolumeExposureFolder", "tmp" },
            { "waitForDestinationFileClose", "true" },
            { "tsmClientOptionsFilePath", "dsm.opt" },
            { "vssProvidersConfig", @"C:\=" + ProviderC + @"; d:\ = {" + ProviderD + "}" },
            { "heartbeatInterval", "30" },
            { "vssTimeoutInSeconds", "soon" },
        };

        /// <summary>
        /// Temporary config files made by Read; Dispose deletes them.
        /// </summary>
        private readonly List<string> _TempFiles = new List<string>();
        /// <summary>
        /// Resolved in a field initializer, which runs before the constructor body, so the
        /// constructor can snapshot the file at this path.
        /// </summary>
        private readonly string _ExeConfigPath = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath;
        /// <summary>
        /// Null when the host had no config file, which tells Dispose to delete the file a test
        /// created rather than rewrite it.
        /// </summary>
        private readonly string _ExeConfigText;

        public BackupServiceConfigTests()
        {
            _ExeConfigText = File.Exists(_ExeConfigPath) ? File.ReadAllText(_ExeConfigPath) : null;
        }

        public void Dispose()
        {
            // Restores the host config before anything else, so the next test and the WcfBroker
            // tests in the same collection see the original file.
            if (_ExeConfigText == null) File.Delete(_ExeConfigPath);
            else File.WriteAllText(_ExeConfigPath, _ExeConfigText);
            ConfigurationManager.RefreshSection("appSettings");
            _TempFiles.ForEach(File.Delete);
        }

        /// <summary>
        /// Builds a config object from exactly the given pairs. It writes them as add elements into
        /// a new temp file and opens that file as a mapped exe configuration, so nothing comes from
        /// the host config. Values go in without XML escaping, so they must not contain quotes,
        /// ampersands or angle brackets.
        /// </summary>
        private BackupServiceConfig Read(IDictionary<string, string> settings)
        {
            string path = Path.GetTempFileName();
            _TempFiles.Add(path);
            File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><appSettings>" +
                string.Concat(settings.Select(s => string.Format("<add key=\"{0}\" value=\"{1}\" />", s.Key, s.Value))) +
                "</appSettings></configuration>");
            // A fresh instance holds the defaults, which stay in place for keys missing from the
            // file.
            BackupServiceConfig config = new BackupServiceConfig();
            config.ReadValues(ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = path }, ConfigurationUserLevel.None));
            return config;
        }

        /// <summary>
        /// Reads the full Settings table plus soaProvider and checks each kind of outcome: parsed
        /// values, values moved into range, defaults for absent or unparsable keys, and the volume
        /// map.
        /// </summary>
        [Fact]
        public void ReadValuesOverridesDefaultsKeepsMissingKeysAndClamps()
        {
            BackupServiceConfig config = Read(new Dictionary<string, string>(Settings) { { "soaProvider", "Remoting" } });

            Assert.True(config.Debug);
            Assert.Equal(120, config.SqlQueryTimeout);
            Assert.Equal(9101, config.BackupServiceEndpoint.Port);
            Assert.Equal("net.tcp", config.BackupServiceEndpoint.Scheme);
            Assert.True(config.PrevalenceFlushAfterCommand);
            Assert.Equal("mgmt01", config.ManagementService);
            Assert.Equal(2097152, config.WriteBlockSize);
            Assert.False(config.SendStatus);
            Assert.Equal(ThreadPriority.Lowest, config.EngineThreadPriority);
            Assert.Equal(SoaProviderType.Remoting, config.SoaProvider);
            Assert.Equal(120, config.SoaTimeout);
            Assert.False(config.BackupFarmConfig);
            // The folder value tmp comes back upper-cased.
            Assert.Equal("TMP", config.TemporalFolder);
            Assert.Equal(30, config.HeartbeatInterval);
            // clamped by VerifyParamsAreValid
            Assert.Equal(1, config.MaxNumberConcurrentOperations);
            Assert.Equal(1048576, config.FileCopierBufferSize);
            Assert.Equal(3, config.NumListBackupThreads);
            // missing or malformed: defaults
            Assert.Equal(@"StatusCache\BackupService", config.StatusCacheDir);
            Assert.Equal(5, config.ProgressStatusInterval);
            Assert.Equal(60, config.ServiceStatusTimeout);
            // vssTimeoutInSeconds was given as soon, which does not parse, so the default 300
            // remains.
            Assert.Equal(300, config.VssTimeoutInSeconds);
            Assert.Equal(600, config.LiveServersRefreshInterval);
            // volume -> provider, keys compared without case
            Assert.Equal(2, config.VssProvidersConfig.Count);
            Assert.Equal(new Guid(ProviderC), config.VssProvidersConfig[@"c:\"]);
            Assert.Equal(new Guid(ProviderD), config.VssProvidersConfig[@"D:\"]);
        }

        /// <summary>
        /// Only five keys are given, and writeBlockSize is unparsable. The test expects
        /// managementService to take effect and the clamp of maxNumberConcurrentOperations to still
        /// run. It also expects sendStatus and vssProvidersConfig, though given, to stay at their
        /// defaults (true and empty).
        /// </summary>
        [Fact]
        public void MalformedValueLeavesTheKeysAfterItAtTheirDefaultsAndStillClamps()
        {
            BackupServiceConfig config = Read(new Dictionary<string, string>
            {
                { "managementService", "mgmt02" },
                { "maxNumberConcurrentOperations", "0" },
                { "writeBlockSize", "big" },
                { "sendStatus", "false" },
                { "vssProvidersConfig", @"C:\=" + ProviderC },
            });

            Assert.Equal("mgmt02", config.ManagementService);
            Assert.Equal(1, config.MaxNumberConcurrentOperations);
            Assert.Equal(1048576, config.WriteBlockSize);
            Assert.True(config.SendStatus);
            Assert.Empty(config.VssProvidersConfig);
            // Keys never given keep their defaults: TEMP, 300, 300 and 600.
            Assert.Equal(new object[] { "TEMP", 300, 300, 600 },
                         new object[] { config.TemporalFolder, config.VssTimeoutInSeconds, config.HeartbeatInterval, config.LiveServersRefreshInterval });
        }

        /// <summary>
        /// The middle entry's GUID is unparsable, so the test expects the C entry before it to be
        /// kept and the E entry after it to be dropped.
        /// </summary>
        [Fact]
        public void BadProviderEntryKeepsTheEntriesBeforeIt()
        {
            BackupServiceConfig config = Read(new Dictionary<string, string>
            {
                { "vssProvidersConfig", @"C:\=" + ProviderC + @";D:\=nope;E:\=" + ProviderD },
            });

            Assert.Equal(new[] { @"C:\" }, config.VssProvidersConfig.Keys);
        }

        /// <summary>
        /// The cases are: no change at all; an unparsable timeout, which is not taken; a new
        /// timeout of 90 against the 120 that was read; and TEMP against the TMP that was read.
        /// </summary>
        [Theory]
        [InlineData(null, null, false)]
        [InlineData("sqlQueryTimeout", "soon", false)]
        [InlineData("sqlQueryTimeout", "90", true)]
        [InlineData("backupServiceVolumeExposureFolder", "TEMP", true)]
        public void SyncValuesReportsAChange(string key, string value, bool changed)
        {
            BackupServiceConfig config = Read(Settings);
            ServiceConfiguration properties = new ServiceConfiguration();
            // Only the given key is set; in the null case the properties stay empty.
            if (key != null) properties[key] = value;

            Assert.Equal(changed, config.SyncValues(properties));
            Assert.False(config.SyncValues(properties));    // the values were taken over
        }

        /// <summary>
        /// WriteValues saves into the host config file, and the parameterless ReadValues then loads
        /// from it. Equal ToString text and equal volume maps show nothing is lost, and keys never
        /// given, such as StatusCacheDir, round-trip as their defaults.
        /// </summary>
        [Fact]
        public void WriteValuesSavesWhatAFreshReadGetsBack()
        {
            BackupServiceConfig written = Read(Settings);
            written.WriteValues();

            BackupServiceConfig read = new BackupServiceConfig();
            read.ReadValues();
            Assert.Equal(written.ToString(), read.ToString());
            Assert.Equal(written.VssProvidersConfig, read.VssProvidersConfig);
            Assert.Equal(new object[] { true, @"StatusCache\BackupService", 120, 9100, 9101, true },
                         new object[] { read.Debug, read.StatusCacheDir, read.SqlQueryTimeout, read.ManagementServiceTcpPort, read.BackupServiceTcpPort, read.PrevalenceFlushAfterCommand });
        }

        /// <summary>
        /// Runs in a domain of its own: Mono's ConfigurationManager keeps the appSettings it read
        /// first (RefreshSection does not reload them), and WcfBroker caches its channel factories.
        /// </summary>
        public class EchoCaller : MarshalByRefObject
        {
            /// <summary>
            /// Runs inside the second domain. It checks that the domain sees the timeout of 0 the
            /// test saved, hosts an echo service on a free local port, and calls it through a proxy
            /// from the same broker. It closes the channel before returning the reply. Because the
            /// class derives from MarshalByRefObject, the object stays in that domain and only the
            /// string crosses back.
            /// </summary>
            public string Call(string text)
            {
                Assert.Equal("0", ConfigurationManager.AppSettings["soaTimeoutSeconds"]);
                WcfBroker broker = new WcfBroker();
                Uri uri = new Uri(Broker.GetBaseAddressForProvider("127.0.0.1", WcfBrokerTests.FreePort()));
                broker.RegisterService<EchoService, IEchoService>(uri);
                IEchoService service = broker.GetServiceInstance<IEchoService>(new[] { uri });
                string answer = service.Echo(text);
                broker.CleanUpRemoteChannel(service);
                return answer;
            }
        }

        /// <summary>
        /// A config read from a file without soaTimeoutSeconds has SoaTimeout 0, and WriteValues
        /// puts that 0 into the host config. A fresh domain then loads that file as its
        /// ConfigurationFile, so WcfBroker reads the new value rather than anything cached in this
        /// domain.
        /// </summary>
        [Fact]
        public void ZeroSoaTimeoutWrittenByWriteValuesStillLetsWcfBrokerCall()
        {
            BackupServiceConfig config = Read(new Dictionary<string, string> { { "tsmClientOptionsFilePath", "dsm.opt" } });
            Assert.Equal(0, config.SoaTimeout);
            config.WriteValues();

            AppDomain domain = AppDomain.CreateDomain("soa", null, new AppDomainSetup
            {
                ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                ConfigurationFile = _ExeConfigPath
            });
            // Not unloaded: Mono may hang aborting the domain's WCF listener threads.
            EchoCaller caller = (EchoCaller)domain.CreateInstanceAndUnwrap(typeof(EchoCaller).Assembly.FullName, typeof(EchoCaller).FullName);
            // The reply shows that a call made under the zero timeout completes.
            Assert.Equal("echo zero", caller.Call("zero"));
        }

        /// <summary>
        /// CopyTo fills and returns the target, and the first group of values comes from Settings.
        /// SoaTimeout, VssTimeoutInSeconds, HeartbeatInterval, TemporalFolder and the volume map
        /// keep the target's defaults (0, 300, 300, TEMP and empty), though the source read 120,
        /// 300, 30, TMP and two volumes.
        /// </summary>
        [Fact]
        public void CopyToCopiesTheSettingsButNotTheTimeoutsFolderAndProviders()
        {
            BackupServiceConfig source = Read(Settings);
            BackupServiceConfig target = new BackupServiceConfig();

            Assert.Same(target, source.CopyTo(target));
            Assert.Equal(new object[] { true, 120, 9100, 9101, true, "mgmt01", 2097152, false, ThreadPriority.Lowest, false, "dsm.opt", true },
                         new object[] { target.Debug, target.SqlQueryTimeout, target.ManagementServiceTcpPort, target.BackupServiceTcpPort,
                                        target.PrevalenceFlushAfterCommand, target.ManagementService, target.WriteBlockSize, target.SendStatus,
                                        target.EngineThreadPriority, target.BackupFarmConfig, target.TsmClientOptionsFilePath,
                                        target.WaitForDestinationFileClose });
            Assert.Equal(new object[] { 0, 300, 300, "TEMP", 0 },
                         new object[] { target.SoaTimeout, target.VssTimeoutInSeconds, target.HeartbeatInterval, target.TemporalFolder, target.VssProvidersConfig.Count });
        }
    }
}
