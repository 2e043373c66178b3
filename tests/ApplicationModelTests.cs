/*
 * Tests the application model's alert, farm, selection and exception-translation methods against a
 * management service process, and tests the console helper classes. xUnit creates one fixture for
 * the whole class. The fixture starts the service under mono with the farm data file and a fresh
 * data folder. It waits for the first output line, then exposes the endpoint that each test's
 * model connects to. Tests that need a failing service point a model at a port where the fixture
 * started nothing. Alerts and saved alert settings live in the shared data folder, so what one
 * test writes stays visible to later tests in the class.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.ServiceModel;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Melretro.IO;
using Melretro.Pointbackup.Application.ManagementModels;
using Melretro.Pointbackup.Application.ManagementModels.Utility;
using Melretro.Pointbackup.Shared;
using Melretro.Pointbackup.Shared.Helpers;
using Melretro.Pointbackup.Shared.Partial;
using Melretro.Pointbackup.Shared.Service.Backup.Partial;
using Melretro.Pointbackup.Shared.Service.Backup.VSS;
using Melretro.Pointbackup.Shared.Service.Management.Alerting;
using Melretro.Pointbackup.Shared.SPWrappers.BackupSet;
using Melretro.Pointbackup.Shared.SPWrappers.Live;
using Melretro.Pointbackup.Shared.VSS;
using Xunit;

namespace Pointbackup.Tests
{
    /// <summary>
    /// Runs the management service stand-in (stubs/ManagementService) under mono on a free port,
    /// answering from tests/ApplicationModelFarm.xml and a temporary data folder.
    /// </summary>
    public sealed class ManagementServiceFixture : IDisposable
    {
        /// <summary>
        /// A unique folder per fixture, passed to the service as its third argument; deleted in
        /// Dispose.
        /// </summary>
        public readonly string DataFolder = Path.Combine(Path.GetTempPath(), "mgmt-" + Guid.NewGuid().ToString("N"));
        public readonly Uri Endpoint;
        private readonly Process _Process;

        /// <summary>
        /// Blocks until the service reports it is listening, so no test can reach the endpoint
        /// before the process serves it.
        /// </summary>
        public ManagementServiceFixture()
        {
            string testDir = AppDomain.CurrentDomain.BaseDirectory;
            // The build configuration is taken from the folder above the test output folder. For
            // example, tests/bin/Debug/net48/ gives "Debug", and the stub's exe is expected under
            // the same configuration name.
            string config = new DirectoryInfo(testDir).Parent.Name;
            // Going up four levels from tests/bin/Debug/net48 reaches the folder that holds both
            // tests and stubs.
            string exe = Path.GetFullPath(Path.Combine(testDir, "..", "..", "..", "..", "stubs", "ManagementService", "bin", config, "net48", "ManagementService.exe"));
            // Going up three levels reaches the tests folder, where the farm data file sits.
            string farmData = Path.GetFullPath(Path.Combine(testDir, "..", "..", "..", "ApplicationModelFarm.xml"));
            int port = WcfBrokerTests.FreePort();
            _Process = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" {1} \"{2}\" \"{3}\"", exe, port, farmData, DataFolder))
                                         { UseShellExecute = false, RedirectStandardOutput = true });
            // ReadLine waits for the process's first line. If that line lacks the marker, the
            // fixture fails here instead of letting every test time out against a dead endpoint.
            Assert.Contains("listening on", _Process.StandardOutput.ReadLine());
            Endpoint = new Uri("net.tcp://127.0.0.1:" + port);
        }

        public void WriteAlerts(params XElement[] alerts)
        {
            // Each call replaces alerts.xml completely, so callers pass the full list they want
            // the service to see, not only the additions.
            new XElement("alerts", alerts).Save(Path.Combine(DataFolder, "alerts.xml"));
        }

        public void Dispose()
        {
            // The process is killed and awaited before the folder is deleted, so the delete runs
            // only after the process has ended.
            _Process.Kill();
            _Process.WaitForExit();
            Directory.Delete(DataFolder, true);
        }
    }

    /// <summary>
    /// ApplicationModel against the management service stand-in, and the console utilities.
    /// </summary>
    public class ApplicationModelTests : IClassFixture<ManagementServiceFixture>
    {
        /// <summary>
        /// Farm is the farm the assertions expect the service to answer yes for; OtherFarm is one
        /// it answers no for.
        /// </summary>
        private static readonly Guid Farm = new Guid("6f1c2d3e-0000-4000-8000-000000000001");
        private static readonly Guid OtherFarm = new Guid("6f1c2d3e-0000-4000-8000-000000000002");
        private static readonly Guid WebApp = new Guid("6f1c2d3e-0000-4000-8000-0000000000a1");
        private static readonly Guid IISConfig = SharedConstants.WriterIdIISConfigWriter;
        private static readonly Guid IISMetabase = SharedConstants.WriterIdIISMetabaseWriter;

        private readonly ManagementServiceFixture _Service;

        public ApplicationModelTests(ManagementServiceFixture service)
        {
            _Service = service;
        }

        /// <summary>
        /// With serviceDown the model gets a port on which this fixture started no service, so
        /// calls exercise the failure path.
        /// </summary>
        private ApplicationModel Model(bool serviceDown = false)
        {
            return new ApplicationModel(new FarmConnection(Farm, serviceDown ? new Uri("net.tcp://127.0.0.1:" + WcfBrokerTests.FreePort()) : _Service.Endpoint));
        }

        private static XElement Alert(string message, Guid farm, AlertType type, double daysAgo, DateTime modified)
        {
            // The alert date is daysAgo days before now, and modified is passed separately. Tests
            // use modified to control which alerts count as changed since the last fetch.
            return new XElement("alert", new XAttribute("id", Guid.NewGuid()), new XAttribute("farm", farm), new XAttribute("type", type),
                                new XAttribute("date", DateTime.UtcNow.AddDays(-daysAgo)), new XAttribute("modified", modified), message);
        }

        private static string[] Messages(List<SearchAlertResult> alerts)
        {
            return alerts.Select(a => a.Message).ToArray();
        }

        [Fact]
        public void GetAlertsReturnsTheRangeThenOnlyChangesUntilFullRefreshOrClearCachedData()
        {
            // All four alerts share one modified time, which lets the later "new" alert be the
            // only one that is newer.
            DateTime modified = DateTime.UtcNow.AddHours(-1);
            var alerts = new List<XElement>
                {
                    Alert("in range", Farm, AlertType.VssOperation, 2, modified),
                    Alert("too old", Farm, AlertType.VssOperation, 10, modified),
                    Alert("other farm", OtherFarm, AlertType.VssOperation, 1, modified),
                    Alert("granular", Farm, AlertType.PartialOperation, 1, modified)
                };
            _Service.WriteAlerts(alerts.ToArray());
            // The window spans the last five days. An alert 2 days old is inside it; one 10 days
            // old is outside.
            var filter = new ServerStatusFilter(DateTime.Now.AddDays(-5), DateTime.Now);
            var model = Model();
            bool full;

            // The first call is a full fetch. "too old" falls outside the window, "other farm"
            // belongs to the wrong farm, and "granular" is a partial-operation alert that the
            // default navigation mode does not show.
            Assert.Equal(new[] { "in range" }, Messages(model.GetAlerts(filter, false, out full)));
            Assert.True(full);

            // The list is rewritten in full, with the new alert modified 30 minutes after the
            // others.
            alerts.Add(Alert("new", Farm, AlertType.VssOperation, 1, modified.AddMinutes(30)));
            _Service.WriteAlerts(alerts.ToArray());
            // Without a full refresh, the model returns only the alert modified after its previous
            // fetch, and full comes back false.
            Assert.Equal(new[] { "new" }, Messages(model.GetAlerts(filter, false, out full)));
            Assert.False(full);
            Assert.Equal(new[] { "in range", "new" }, Messages(model.GetAlerts(filter, true, out full)));
            Assert.True(full);
            // Clearing the cache makes the next non-full call behave like a full one again.
            model.ClearCachedData();
            Assert.Equal(new[] { "in range", "new" }, Messages(model.GetAlerts(filter, false, out full)));

            // In granular mode only the partial-operation alert is returned.
            model.NavigationMode = NavigationMode.Granular;
            Assert.Equal(new[] { "granular" }, Messages(model.GetAlerts(filter, true, out full)));
            // A pending cancel makes GetAlerts return null instead of a list.
            model.Cancel_GetAlerts = true;
            Assert.Null(model.GetAlerts(filter, true, out full));
            // Against a service that is not there, the failure reaches the caller as a
            // PBException.
            Assert.Throws<PBException>(() => Model(true).GetAlerts(filter, true, out full));
        }

        [Fact]
        public void SavedAlertConfigIsTheDefaultAfterwards()
        {
            var model = Model();
            AlertConfig config = model.GetDefaultAlertConfig();
            config.SmtpServer = "127.0.0.1";
            config.SmtpPort = 2525;
            config.SenderAddress = "backup@corp.local";
            config.RecipientAddresses = "alice@corp.local,bob@corp.local";

            model.SaveAlertConfig(config);

            // A second, fresh model reads the settings back, so they must have come from the
            // service rather than from the first model's cache.
            AlertConfig saved = Model().GetDefaultAlertConfig();
            Assert.Equal(new object[] { "127.0.0.1", 2525, "backup@corp.local", "alice@corp.local,bob@corp.local" },
                         new object[] { saved.SmtpServer, saved.SmtpPort, saved.SenderAddress, saved.RecipientAddresses });
        }

        [Fact]
        public void TestSmtpConnectionMailsThroughTheServerAndReportsAFailure()
        {
            // Port 0 lets the OS pick the port. The actual port is read back from LocalEndpoint
            // for the config.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The fake server runs on a separate task because TestSmtpConnection blocks until the
            // mail conversation ends.
            Task<string> conversation = Task.Run(() => AnswerSmtp(listener));
            var config = new AlertConfig { SmtpServer = "127.0.0.1", SmtpPort = ((IPEndPoint)listener.LocalEndpoint).Port,
                                           SenderAddress = "backup@corp.local", RecipientAddresses = "alice@corp.local" };
            var model = Model();

            model.TestSmtpConnection(config);

            // The 30-second wait keeps a stalled conversation from hanging the run.
            Assert.True(conversation.Wait(30000));
            listener.Stop();
            Assert.Contains("RCPT TO:<alice@corp.local>", conversation.Result);
            Assert.Contains("QUIT", conversation.Result);
            // The second attempt targets a port with no listener, and the failure comes back as a
            // WCF fault. ThrowsAny also accepts FaultException subclasses.
            config.SmtpPort = WcfBrokerTests.FreePort();
            Assert.ThrowsAny<FaultException>(() => model.TestSmtpConnection(config));
        }

        /// <summary>
        /// A mail server for one conversation: accepts every command and returns what it heard.
        /// </summary>
        private static string AnswerSmtp(TcpListener listener)
        {
            var heard = new StringBuilder();
            using (TcpClient client = listener.AcceptTcpClient())
            using (var reader = new StreamReader(client.GetStream()))
            using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
            {
                writer.WriteLine("220 localhost ready");
                bool inData = false;
                string line;
                // If the client closes without QUIT, ReadLine returns null and the loop still ends
                // with everything heard so far.
                while ((line = reader.ReadLine()) != null)
                {
                    heard.AppendLine(line);
                    // The inData branch is checked first, so message body lines starting with DATA
                    // or QUIT are recorded as body text, not treated as commands.
                    if (inData)
                    {
                        // A line holding only "." ends the message body, and only then is the
                        // message acknowledged.
                        inData = line != ".";
                        if (!inData)
                            writer.WriteLine("250 queued");
                    }
                    else if (line.StartsWith("DATA"))
                    {
                        inData = true;
                        writer.WriteLine("354 end with .");
                    }
                    else if (line.StartsWith("QUIT"))
                    {
                        writer.WriteLine("221 bye");
                        break;
                    }
                    else
                        writer.WriteLine("250 OK");
                }
            }
            return heard.ToString();
        }

        [Fact]
        public void FarmQuestionsAnswerFromTheFarmDataAndFailSafeWhenTheServiceIsDown()
        {
            // "Unknown" is a database the farm data gives no size for, so only WSS_Content appears
            // in the result.
            var databases = new List<VssComponent> { new VssWriterComponent(Guid.Empty, "WSS_Content", "db", "SQL1"), new VssWriterComponent(Guid.Empty, "Unknown", "db", "SQL1") };
            // Each question is asked once with the service up and once with it down. Every answer
            // must be true when up and false when down, and the size list must be empty when down.
            foreach (bool down in new[] { false, true })
            {
                ApplicationModel model = Model(down);
                Uri endpoint = model.ActiveFarmConnection.ManagementServiceEndpoint;
                // The account is written in different letter case in the two checks, and both must
                // be accepted.
                Assert.Equal(!down, model.IsUserMgmtServiceAdmin(endpoint, @"corp\SPADMIN"));
                Assert.Equal(!down, model.IsUserSPFarmAdmin(@"CORP\spadmin", Farm));
                Assert.Equal(!down, model.IsUserFullControlByPolicy(WebApp, "SharePoint - 80", @"CORP\alice", Farm));
                Assert.Equal(!down, model.IsLocalFarmMoss(endpoint, Farm));
                Assert.Equal(down ? new string[0] : new[] { "WSS_Content=104857600" },
                             model.RetrieveContentDbsSize(databases, Farm).Select(s => s.Key + "=" + s.Value).ToArray());
            }
            // The negative cases use accounts or a farm that the service answers no for, so a true
            // result above does not come from answering yes to everything.
            ApplicationModel live = Model();
            Assert.False(live.IsUserMgmtServiceAdmin(_Service.Endpoint, @"CORP\alice"));
            Assert.False(live.IsUserSPFarmAdmin(@"CORP\spadmin", OtherFarm));
            Assert.False(live.IsUserFullControlByPolicy(WebApp, "SharePoint - 80", @"CORP\bob", Farm));
            Assert.False(live.IsLocalFarmMoss(_Service.Endpoint, OtherFarm));
        }

        /// <summary>
        /// A web application with two sites: the first site whole, the second with a subweb below its
        /// root web. The same ids every time, so a source and a target tree match.
        /// </summary>
        private static readonly Guid[] TreeIds = Enumerable.Range(0, 6).Select(i => Guid.NewGuid()).ToArray();

        /// <summary>
        /// With select, the first site and the subweb are selected and everything else is left
        /// null. The allowed value is passed to every site and web alike.
        /// </summary>
        private static LivePBWebApplication Tree(bool select, bool allowed, bool withSubweb = true)
        {
            bool? selected = select ? true : (bool?)null;
            var rootWeb = new LivePBWeb(TreeIds[3], allowed);
            if (withSubweb)
                rootWeb.Webs.Add(new LivePBWeb(TreeIds[4], allowed) { Selected = selected });
            var webApp = new LivePBWebApplication(TreeIds[0]);
            webApp.Sites.Add(new LivePBSite(TreeIds[1], allowed, new LivePBWeb(TreeIds[5], allowed)) { Selected = selected });
            webApp.Sites.Add(new LivePBSite(TreeIds[2], allowed, rootWeb));
            return webApp;
        }

        [Fact]
        public void CheckPermissionsAndMarkObjectsSelectedMarksTheTargetOrRefuses()
        {
            var model = Model();
            LivePBWebApplication target = Tree(false, true);

            // The source's selections are copied by id onto the target: the first site and the
            // subweb become true, while the web application and the second site stay null. The
            // source's own allowed values are false, yet the call succeeds.
            Assert.True(model.CheckPermissionsAndMarkObjectsSelected(Tree(true, false), target, @"CORP\bob", Farm));
            Assert.Equal(new bool?[] { null, true, null, true },
                         new[] { target.Selected, target.Sites[TreeIds[1]].Selected, target.Sites[TreeIds[2]].Selected, target.Sites[TreeIds[2]].RootWeb.Webs[TreeIds[4]].Selected });

            // This source has the whole web application selected. It is reused for two accounts,
            // and the target from the first call, already marked, is reused as well.
            LivePBWebApplication wholeApp = Tree(false, false);
            wholeApp.Selected = true;
            // For the non-admin account the call refuses and leaves the target's web application
            // unmarked. The farm admin account then succeeds and marks it.
            Assert.False(model.CheckPermissionsAndMarkObjectsSelected(wholeApp, target, @"CORP\bob", Farm));
            Assert.Null(target.Selected);
            Assert.True(model.CheckPermissionsAndMarkObjectsSelected(wholeApp, target, @"CORP\spadmin", Farm));
            Assert.True(target.Selected);

            // The first call is refused because the target's objects are built with allowed false.
            // The second is refused because the target lacks the selected subweb.
            Assert.False(model.CheckPermissionsAndMarkObjectsSelected(Tree(true, true), Tree(false, false), @"CORP\spadmin", Farm));
            Assert.False(model.CheckPermissionsAndMarkObjectsSelected(Tree(true, true), Tree(false, true, false), @"CORP\spadmin", Farm));
        }

        [Fact]
        public void MatchIISFarmComponentSelectionsCopiesEachServersConfigurationSelection()
        {
            var components = new List<VssComponent>
                {
                    new VssWriterComponent(IISConfig, "IIS Config", "", "SRV1") { Selected = true },
                    new VssWriterComponent(IISMetabase, "Metabase", "", "srv1"),
                    new VssWriterComponent(IISConfig, "IIS Config", "", "SRV2"),
                    new VssWriterComponent(IISMetabase, "Metabase", "", "SRV2") { Selected = true },
                    new VssWriterComponent(IISConfig, "IIS Config", "", "SRV3") { Selected = true },
                    new VssWriterComponent(IISMetabase, "Metabase", "", "SRV3"),
                    new VssWriterComponent(IISMetabase, "Metabase", "", "SRV3"),
                    new VssWriterComponent(Guid.NewGuid(), "WSS_Content", "", "SRV1")
                };

            Model().MatchIISFarmComponentSelections(components);

            // Each server's metabase component copies its config component's selection. On SRV1
            // the lowercase "srv1" still matches and becomes true. On SRV2 the selected metabase
            // is cleared because its config is unselected. SRV3 has two metabase components and
            // neither is set. Config components and the content database keep their values.
            Assert.Equal(new[] { true, true, false, false, true, false, false, false }, components.Select(c => c.Selected));
        }

        [Fact]
        public void IsDocumentLibraryWhenTheRootFolderNamesItsOwnList()
        {
            var model = Model();
            Guid list = Guid.NewGuid();
            var library = new BackupSetPBList(list, "Documents", "", "/Documents", false, Guid.NewGuid(), 101, false);
            // The library's root folder is built with the list's own id, which is what makes it a
            // document library. The plain list gets no root folder at all.
            library.RootFolder = new BackupSetPBFolder(Guid.NewGuid(), Guid.NewGuid(), list, Guid.Empty, list, "Documents", "Documents");
            var plainList = new BackupSetPBList(Guid.NewGuid(), "Tasks", "", "/Lists/Tasks", false, Guid.NewGuid(), 107, false);

            Assert.True(model.IsDocumentLibrary(library));
            Assert.False(model.IsDocumentLibrary(plainList));
            // For live lists, the same result depends only on whether the folder's second id
            // equals the list id.
            Assert.True(model.IsDocumentLibrary(new LivePBList(list, new LivePBFolder(Guid.NewGuid(), list))));
            Assert.False(model.IsDocumentLibrary(new LivePBList(list, new LivePBFolder(Guid.NewGuid(), Guid.Empty))));
            Assert.False(model.IsDocumentLibrary(null));
        }

        [Fact]
        public void IsDifferentialBackupTypeForPartialAndVssConfigs()
        {
            var model = Model();
            var request = new VssBackupRequestConfig(new DiskStorageOptions(), @"C:\Backups") { BackupType = VssBackupType.Differential };

            Assert.True(model.IsDifferentialBackupType(new VssBackupOperationConfig(request, "MGMT", 9000)));
            // A partial-operation config follows its own PartialBackupType: the next line returns
            // false even though the request still says Differential.
            Assert.True(model.IsDifferentialBackupType(new PartialOperationConfig(request, PartialBackupType.Differential, "MGMT", 9000)));
            Assert.False(model.IsDifferentialBackupType(new PartialOperationConfig(request, PartialBackupType.Full, "MGMT", 9000)));
            // Changing the request afterwards changes the answer for a VSS config built from it.
            request.BackupType = VssBackupType.Full;
            Assert.False(model.IsDifferentialBackupType(new VssBackupOperationConfig(request, "MGMT", 9000)));
            Assert.False(model.IsDifferentialBackupType(null));
        }

        [Fact]
        public void GetFriendlyExceptionTranslatesEachKnownCase()
        {
            const string backup = "The Backup Service encountered an error. Ensure that the Backup Service is running as a farm administrator account.";
            const string management = "The Management Service encountered an error. Ensure that the Melretro SharePoint backup Repository is online.";
            // Source is set by hand because these exceptions are never thrown, and the translation
            // looks at the source of the inner exception.
            Func<Exception, string, Exception> from = (inner, source) => { inner.Source = source; return inner; };
            // Null and argument-null failures from the backup service or SharePoint, or a timeout
            // message over a backup-service inner exception, become the backup-service text. A
            // timeout inside a management-service inner exception becomes the management text. A
            // different source, or a plain exception, comes back unchanged.
            var cases = new[]
                {
                    Tuple.Create(new Exception("x", from(new NullReferenceException(), "PBBackupService")), backup),
                    Tuple.Create(new Exception("x", from(new ArgumentNullException(), "Microsoft.SharePoint")), backup),
                    Tuple.Create(new Exception("x", from(new Exception("y", new TimeoutException()), "PBManagementService")), management),
                    Tuple.Create(new Exception("Timeout expired. The period elapsed.", from(new Exception("y"), "PBBackupService")), backup),
                    Tuple.Create(new Exception("x", from(new NullReferenceException(), "Other")), (string)null),
                    Tuple.Create(new Exception("The method 'Run' was not found on the interface/type 'IBackupService'.", new RemotingException()), "The Backup Service needs to be upgraded."),
                    Tuple.Create(new Exception("Service PBBackupService was not found on computer 'SRV1'.", new InvalidOperationException()),
                                 "The Brabefen SharePoint Backup Service was not found on computer 'SRV1'."),
                    Tuple.Create((Exception)new FileLoadException("Could not load 'PBShared, Version=1.0.0.0, Culture=neutral'"), "The Management Service is an older version."),
                    Tuple.Create(new Exception("x"), (string)null)
                };
            var model = Model();

            foreach (var c in cases)
            {
                Exception friendly = model.GetFriendlyException(c.Item1);
                if (c.Item2 == null)
                    Assert.Same(c.Item1, friendly);
                else
                {
                    // A translated exception is a PBApplicationException that keeps the original
                    // as its InnerException.
                    Assert.Equal(c.Item2, Assert.IsType<PBApplicationException>(friendly).Message);
                    Assert.Same(c.Item1, friendly.InnerException);
                }
            }
            Assert.Null(model.GetFriendlyException(null));
        }

        [Fact]
        public void GetParentGuidStackOfAFileInAnUpgradedSetIsItsListAndWebsNearestFirst()
        {
            string root = Path.Combine(Path.GetTempPath(), "sets-" + Guid.NewGuid().ToString("N"));
            Guid set = Guid.NewGuid(), rootWeb = Guid.NewGuid(), subweb = Guid.NewGuid(), list = Guid.NewGuid();
            Guid folder = Guid.NewGuid(), file = Guid.NewGuid(), webFolder = Guid.NewGuid(), webFile = Guid.NewGuid();
            // Each object is serialized into a file named by its id under <root>/<set>/Objects.
            string objects = Path.Combine(root, set.ToString(), "Objects");
            Directory.CreateDirectory(objects);
            foreach (var pbObject in new PBSerializedObject[]
                {
                    new BackupSetPBWeb(rootWeb, "Root", "/", true, null),
                    new BackupSetPBWeb(subweb, "Sub", "/sub", false, rootWeb),
                    new BackupSetPBList(list, "Documents", "", "/sub/Documents", false, subweb, 101, false),
                    new BackupSetPBFolder(folder, subweb, list, Guid.Empty, list, "Documents", "Documents"),
                    new BackupSetPBFile(file, folder, "a.txt", Guid.NewGuid(), false, 3),
                    new BackupSetPBFolder(webFolder, subweb, Guid.Empty, Guid.Empty, Guid.Empty, "", ""),
                    new BackupSetPBFile(webFile, webFolder, "b.txt", Guid.Empty, false, 3)
                })
                File.WriteAllBytes(Path.Combine(objects, pbObject.Id.ToString()), SharedHelper.Convert(pbObject));
            var model = Model();

            // For a file in the list's root folder, the stack is the list, then the subweb, then
            // the root web. The folder itself is not included.
            Assert.Equal(new[] { list, subweb, rootWeb }, model.GetParentGuidStack(set, root, file));
            // A file in a folder that belongs to no list gets only the webs above it.
            Assert.Equal(new[] { subweb, rootWeb }, model.GetParentGuidStack(set, root, webFile));
            Assert.Empty(model.GetParentGuidStack(set, root, Guid.NewGuid()));
            // After the files are deleted, the next call still returns 3 entries, so results are
            // cached per model. Only ClearCachedData makes the model read again and find nothing.
            Directory.Delete(root, true);
            Assert.Equal(3, model.GetParentGuidStack(set, root, file).Count);
            model.ClearCachedData();
            Assert.Empty(model.GetParentGuidStack(set, root, file));
        }

        /// <summary>
        /// A static counter, because static handlers cannot reach the instance. The exact count
        /// asserted below holds only if this test runs once per process.
        /// </summary>
        private static int _StaticCalls;

        private static void StaticHandler(object sender, FarmIdEventArgs e)
        {
            _StaticCalls++;
        }

        private static void StaticPlainHandler(object sender, EventArgs e)
        {
            _StaticCalls++;
        }

        [Fact]
        public void EventHelperRaiseCallsStaticSubscribersWithTheOthers()
        {
            int calls = 0;
            // The handler adds 1 for the expected farm id and 100 for any other, so a wrong
            // argument would show up in the total.
            EventHandler<FarmIdEventArgs> handler = (sender, e) => calls += e.FarmId == Farm ? 1 : 100;
            EventHelper.Raise(handler, this, new FarmIdEventArgs(Farm));
            EventHelper.Raise(handler + StaticHandler, this, new FarmIdEventArgs(Farm));
            EventHelper.Raise<FarmIdEventArgs>(null, this, new FarmIdEventArgs(Farm));
            // Trace: the single handler gives 1, the combined one adds 1 more and 1 static call,
            // and null is ignored. That yields calls 2 and static calls 1.
            Assert.Equal(new[] { 2, 1 }, new[] { calls, _StaticCalls });

            EventHandler plain = (sender, e) => calls++;
            EventHelper.Raise(plain + StaticPlainHandler, this, EventArgs.Empty);
            EventHelper.Raise((EventHandler)null, this, EventArgs.Empty);
            // The non-generic overload behaves the same way: the combined delegate adds one call
            // to each counter, and null raises nothing.
            Assert.Equal(new[] { 3, 2 }, new[] { calls, _StaticCalls });
        }

        [Fact]
        public void ExceptionHelperGetAllMessagesListsOutermostFirst()
        {
            string nl = Environment.NewLine;
            // Each message is followed by two newlines, outermost first, and null gives an empty
            // string.
            Assert.Equal("outer" + nl + nl + "middle" + nl + nl + "inner" + nl + nl,
                         ExceptionHelper.GetAllMessages(new Exception("outer", new Exception("middle", new Exception("inner")))));
            Assert.Equal("", ExceptionHelper.GetAllMessages(null));
        }
    }
}
