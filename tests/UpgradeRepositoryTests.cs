/*
 * Builds a repository data file in the earlier release's format, serves it from the SqlServer.exe
 * program under mono on a free local port, and runs a temporary copy of UpgradeRepository.exe
 * against it. The row payloads are serialized by Release11RepositoryWriter inside
 * UpgradeBackupSetsTests.InRelease11Domain using the earlier model assembly. Afterwards the test
 * decodes each rewritten row with SharedHelper.Convert to check the upgraded object graphs. Each
 * test instance owns one temp folder holding the tool copy and the data file. Both tests call
 * WriteRepository before StartServer, so the file exists when the server process is given its
 * path, and Dispose stops the server and deletes the folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Melretro.Pointbackup.Shared;
using Melretro.Pointbackup.Shared.Helpers;
using Melretro.Pointbackup.Shared.Partial;
using Melretro.Pointbackup.Shared.SPWrappers.BackupSet;
using Melretro.Pointbackup.Shared.SPWrappers.IndexedCollections;
using Melretro.Pointbackup.Shared.SPWrappers.Live;
using Xunit;

namespace Pointbackup.Tests
{
    /// <summary>
    /// Runs the SQL Server stand-in on a 1.1 repository data file, and UpgradeRepository.exe
    /// (and through it ExportRepositoryService.exe) under mono from a temporary copy of the tool's
    /// folder; then reads the data file back.
    /// </summary>
    public class UpgradeRepositoryTests : IDisposable
    {
        /// <summary>
        /// WriteRepository puts these into the Repository element's attributes and Run passes the
        /// same values, so the login matches what the data file declares; the theory's "wrong"
        /// password case relies on the mismatch.
        /// </summary>
        private const string Database = "PBRepository", Login = "pbuser", Password = "Secret1!";

        /// <summary>
        /// Guid format "N" gives 32 hex digits without dashes, so each test instance gets its own
        /// folder, which Dispose removes recursively.
        /// </summary>
        private readonly string _Temp = Path.Combine(Path.GetTempPath(), "repository-" + Guid.NewGuid().ToString("N"));
        private readonly string _Top;
        private readonly string _Config;
        private readonly string _Tool;
        private readonly string _DataFile;
        private Process _Server;
        private int _Port;

        public UpgradeRepositoryTests()
        {
            string testDir = AppDomain.CurrentDomain.BaseDirectory;
            // The build configuration is read from the test output folder's parent, for example
            // Debug for a folder ending in bin/Debug/net48, and is reused to find the tool and
            // server builds of the same configuration.
            _Config = new DirectoryInfo(testDir).Parent.Name;
            // Four levels up from bin/<config>/net48 in the test project is the folder holding the
            // UpgradeRepository and stubs projects.
            _Top = Path.GetFullPath(Path.Combine(testDir, "..", "..", "..", ".."));
            _Tool = Path.Combine(_Temp, "tool");
            _DataFile = Path.Combine(_Temp, "repository.xml");
            // The tool runs from this copy, so the debug logs the first test looks for are written
            // under _Tool and not into the build output.
            UpgradeBackupSetsTests.CopyDirectory(Path.Combine(_Top, "UpgradeRepository", "bin", _Config, "net48"), _Tool);
        }

        public void Dispose()
        {
            // _Server is still null if the test failed before StartServer assigned it.
            if (_Server != null)
            {
                _Server.Kill();
                // Waiting for exit after Kill lets the process end before its folder is deleted
                // below.
                _Server.WaitForExit();
                _Server.Dispose();
            }
            Directory.Delete(_Temp, true);
        }

        [Fact]
        public void UpgradesEveryRowThroughTheHelperAndRerunChangesNothing()
        {
            // Keys name the kind of row; the payloads come from the PBShared.dll shipped in the
            // tool's ExportRepositoryService folder, loaded in a separate domain.
            var data = UpgradeBackupSetsTests.InRelease11Domain(
                (Release11RepositoryWriter writer) => writer.Write(Path.Combine(_Tool, "ExportRepositoryService", "PBShared.dll")));
            // Besides one backup and one restore request, treesOnly holds a restore request with
            // only ObjectTrees, and unreadable gets bytes that are not a serialized object.
            Guid backupRequest = Guid.NewGuid(), restoreRequest = Guid.NewGuid(), treesOnly = Guid.NewGuid(), unreadable = Guid.NewGuid();
            Guid backupExecution = Guid.NewGuid(), restoreExecution = Guid.NewGuid();
            Guid backupOperation = Guid.NewGuid(), restoreOperation = Guid.NewGuid(), orphan = Guid.NewGuid();
            byte[] garbage = Encoding.UTF8.GetBytes("not a serialized request");
            // For requests and executions the third argument is the request type, 0 for backup and
            // 1 for restore; for operations it is the execution guid, and orphan points at a fresh
            // guid with no execution row.
            WriteRepository(
                Table("requests", Row("request", backupRequest, 0, data["BackupRequest"]), Row("request", restoreRequest, 1, data["RestoreRequest"]),
                      Row("request", treesOnly, 1, data["RestoreRequestTreesOnly"]), Row("request", unreadable, 0, garbage)),
                Table("request_executions", Row("request_execution", backupExecution, 0, data["BackupRequest"]),
                      Row("request_execution", restoreExecution, 1, data["RestoreRequest"])),
                Table("operations", Row("operation", backupOperation, backupExecution, data["BackupOperation"]),
                      Row("operation", restoreOperation, restoreExecution, data["RestoreOperation"]),
                      Row("operation", orphan, Guid.NewGuid(), data["BackupOperation"])));
            // This 1.1 repository is left beside the tests for the README's example.
            File.Copy(_DataFile, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Release11Repository.xml"), true);
            // The file must be complete before the server starts.
            StartServer();

            // "-debug" is what makes both tools write the .debug.log files asserted further down.
            string run = Run(Password, "-debug");

            // The unreadable row is reported as a failure while every other row is still upgraded,
            // so one bad row does not stop the run.
            foreach (string message in new[]
                {
                    "Upgrading backup request " + backupRequest, "Upgrading restore request " + restoreRequest, "Upgrading restore request " + treesOnly,
                    "Upgrading backup request execution " + backupExecution, "Upgrading restore request execution " + restoreExecution,
                    "Upgrading backup operation " + backupOperation, "Upgrading restore operation " + restoreOperation,
                    "Request " + unreadable + " failed to upgrade because of: "
                })
                Assert.Contains(message, run);
            var repository = XDocument.Load(_DataFile);
            var backup = Read<Dictionary<string, object>>(repository, backupRequest);
            // Backup request trees become a PBSerializedObjectList of live web applications; tree
            // 10 was written with no selection and tree 20 selected.
            var trees = (PBSerializedObjectList<LivePBWebApplication>)backup["ObjectTrees"];
            Assert.Equal(2, trees.Count);
            AssertTree(trees[0], 10, null);
            AssertTree(trees[1], 20, true);
            Assert.Equal("Nightly", backup["Name"]);

            var restore = Read<Dictionary<string, object>>(repository, restoreRequest);
            var objects = (PBSerializedObjectList<PBSerializedObject>)restore["ObjectTrees"];
            // The list keeps the order in which the objects were written, each mapped to the
            // matching BackupSet type.
            Assert.Equal(new[] { typeof(BackupSetPBWeb), typeof(BackupSetPBList), typeof(BackupSetPBFile), typeof(BackupSetPBListItem) }, objects.Select(o => o.GetType()));
            var list = (BackupSetPBList)objects[1];
            // The values come from the writer: template 101, root folder library Id(31), which is
            // the list's id, and parent web Id(30).
            Assert.True(list.ListTemplateType == 101 && list.RootFolder.ContainingDocumentLibrary == list.Id && list.ParentWeb == objects[0].Id);
            // The file's ListItemUniqueId, Id(34), must still match the list item's id after the
            // upgrade.
            Assert.Equal(objects[3].Id, ((BackupSetPBFile)objects[2]).ListItemUniqueId);
            Assert.Equal("/Documents/a.txt", ((List<SearchResult>)restore["SearchResults"]).Single().Url);
            AssertTree((LivePBWebApplication)restore["TargetParentTree"], 40, null);
            Assert.Equal(true, restore["Overwrite"]);
            Assert.IsType<BackupSetPBFolder>(((PBSerializedObjectList<PBSerializedObject>)Read<Dictionary<string, object>>(repository, treesOnly)["ObjectTrees"]).Single());
            // Each execution started with the same bytes as its request, so both must upgrade to
            // identical data.
            Assert.Equal(Data(repository, backupRequest), Data(repository, backupExecution));
            Assert.Equal(Data(repository, restoreRequest), Data(repository, restoreExecution));

            AssertTree(Read<PBSerializedObjectList<LivePBWebApplication>>(repository, backupOperation).Single(), 50, true);
            Assert.IsType<BackupSetPBFile>(Read<PBSerializedObjectList<PBSerializedObject>>(repository, restoreOperation).Single());
            // The orphan operation has no matching execution, so its data stays exactly as
            // written.
            Assert.Equal(data["BackupOperation"], Data(repository, orphan));
            // The row that failed to upgrade keeps its original bytes.
            Assert.Equal(garbage, Data(repository, unreadable));
            Assert.True(File.Exists(Path.Combine(_Tool, "UpgradeRepository.debug.log")));
            Assert.True(File.Exists(Path.Combine(_Tool, "ExportRepositoryService", "ExportRepositoryService.debug.log")));

            // The upgraded text is kept so the rerun, which has no -debug, can be shown to leave
            // the file unchanged.
            string upgraded = File.ReadAllText(_DataFile);
            string rerun = Run(Password);

            // Every row upgraded by the first run must be reported as skipped on the second.
            foreach (string row in new[]
                {
                    "request " + backupRequest, "request " + restoreRequest, "request " + treesOnly, "request execution " + backupExecution,
                    "request execution " + restoreExecution, "operation " + backupOperation, "operation " + restoreOperation
                })
                Assert.Contains(string.Format("Skipping {0} which has already been upgraded.", row), rerun);
            Assert.Equal(upgraded, File.ReadAllText(_DataFile));
        }

        /// <summary>
        /// Each case runs against a repository with three empty tables; {0} becomes the server
        /// port, and every case expects exit code 0 with the message printed.
        /// </summary>
        [Theory]
        [InlineData("-repositorydatabase PBRepository", "The repository database's server name must be specified to upgrade the repository. (-repositoryserver)")]
        [InlineData("-repositoryserver 127.0.0.1,{0}", "The repository database name must be specified to upgrade the repository. (-repositorydatabase)")]
        [InlineData("-repositoryserver 127.0.0.1,{0} -repositorydatabase PBRepository -sqlusername pbuser",
                    "Either integrated security (-integratedsecurity) or the SQL credentials (-sqlusername and -sqlpassword) must be specified to upgrade the repository.")]
        [InlineData("-repositoryserver 127.0.0.1,{0} -repositorydatabase PBRepository -sqlusername pbuser -sqlpassword wrong",
                    "Failed to upgrade the repository due to: Login failed for user 'pbuser'.")]
        public void BadArgumentsOrCredentialsPrintTheMessage(string args, string message)
        {
            WriteRepository();
            StartServer();

            // Splitting on spaces turns the inline string into separate arguments, for example
            // five for the credentials case.
            var run = UpgradeBackupSetsTests.RunProgram(Path.Combine(_Tool, "UpgradeRepository.exe"), _Tool, string.Format(args, _Port).Split(' '));

            Assert.Equal(0, run.Item1);
            Assert.Contains(message, run.Item2);
        }

        private string Run(string password, params string[] more)
        {
            var run = UpgradeBackupSetsTests.RunProgram(Path.Combine(_Tool, "UpgradeRepository.exe"), _Tool, new[]
                {
                    "-repositoryserver", "127.0.0.1," + _Port, "-repositorydatabase", Database, "-sqlusername", Login, "-sqlpassword", password
                }.Concat(more).ToArray());
            Assert.Equal(0, run.Item1);
            return run.Item2;
        }

        private void StartServer()
        {
            // The server is started with its own path, the port and the data file path, with both
            // paths quoted.
            _Port = WcfBrokerTests.FreePort();
            string server = Path.Combine(_Top, "stubs", "SqlServer", "bin", _Config, "net48", "SqlServer.exe");
            var listening = new ManualResetEvent(false);
            _Server = new Process { StartInfo = new ProcessStartInfo("mono", string.Format("\"{0}\" {1} \"{2}\"", server, _Port, _DataFile))
                                                    {
                                                        UseShellExecute = false,
                                                        RedirectStandardOutput = true
                                                    } };
            _Server.OutputDataReceived += (sender, e) =>
                                              {
                                                  if (e.Data == "Listening on 127.0.0.1:" + _Port)
                                                      listening.Set();
                                              };
            _Server.Start();
            // Output events only fire after asynchronous reading starts, which in turn needs the
            // process to be started first.
            _Server.BeginOutputReadLine();
            // Waits up to 30 seconds for the ready line and fails the test if it never comes.
            Assert.True(listening.WaitOne(30000));
        }

        private void WriteRepository(params XElement[] tables)
        {
            var names = new[] { "requests", "request_executions", "operations" };
            // With no tables given, the three tables the tool reads are written empty; given
            // tables replace them entirely.
            new XDocument(new XElement("Repository", new XAttribute("database", Database), new XAttribute("login", Login), new XAttribute("password", Password),
                                       tables.Length > 0 ? tables : names.Select(name => Table(name)).ToArray())).Save(_DataFile);
        }

        private static XElement Table(string name, params XElement[] rows)
        {
            return new XElement("Table", new XAttribute("name", name), rows);
        }

        /// <summary>
        /// A row of the table whose key column is &lt;key&gt;_guid; the second value is the request
        /// type, or for an operation its execution's guid.
        /// </summary>
        private static XElement Row(string key, Guid guid, object second, byte[] data)
        {
            // Row("request", g, 0, bytes) yields request_guid, request_type and request_data
            // attributes, while an operation row uses request_execution_guid and operation_data,
            // with the bytes written as base64.
            bool operation = key == "operation";
            return new XElement("Row", new XAttribute(key + "_guid", guid), new XAttribute(operation ? "request_execution_guid" : "request_type", second),
                                new XAttribute(operation ? "operation_data" : "request_data", Convert.ToBase64String(data)));
        }

        /// <summary>
        /// The data of the row keyed by guid, in whatever table it is.
        /// </summary>
        private static byte[] Data(XDocument repository, Guid guid)
        {
            // Relies on the guid being the row's first attribute and the data its last, as Row
            // writes them; Single throws if no row or several rows carry the guid.
            XElement row = repository.Descendants("Row").Single(r => (Guid)r.FirstAttribute == guid);
            return Convert.FromBase64String((string)row.LastAttribute);
        }

        private static T Read<T>(XDocument repository, Guid guid)
        {
            // Decodes the row's bytes as T with SharedHelper.Convert.
            using (var stream = new MemoryStream(Data(repository, guid)))
                return SharedHelper.Convert<T>(stream);
        }

        /// <summary>
        /// The tree Release11RepositoryWriter.Tree(n, selected) wrote, with its selection.
        /// </summary>
        private static void AssertTree(LivePBWebApplication tree, int n, bool? selected)
        {
            // Checks the six ids Tree assigns; for n = 10 that is app 10, site 11, root web 12,
            // subweb 13, list 14 and root folder 15.
            Assert.True(tree.Id == Release11RepositoryWriter.Id(n) && tree.Selected == selected);
            LivePBSite site = tree.Sites.Single();
            Assert.True(site.Id == Release11RepositoryWriter.Id(n + 1) && site.SelectedAllowed && site.Selected == null);
            LivePBWeb subweb = site.RootWeb.Webs.Single();
            Assert.True(site.RootWeb.Id == Release11RepositoryWriter.Id(n + 2) && site.RootWeb.SelectedAllowed && site.RootWeb.Selected == null);
            // The subweb was written selected but without SelectedAllowed, so it must keep true
            // and false.
            Assert.True(subweb.Id == Release11RepositoryWriter.Id(n + 3) && subweb.Selected == true && !subweb.SelectedAllowed);
            LivePBList list = site.RootWeb.Lists.Single();
            Assert.True(list.Id == Release11RepositoryWriter.Id(n + 4) && list.Selected == true);
            Assert.True(list.RootFolder.Id == Release11RepositoryWriter.Id(n + 5) && list.RootFolder.ContainingDocumentLibrary == list.Id);
        }
    }

    /// <summary>
    /// Serializes the data of 1.1 repository rows with the earlier release's types: backup
    /// requests hold selection trees, restore requests backup set objects, search results and a
    /// target tree, operations the bare lists.
    /// </summary>
    public class Release11RepositoryWriter : MarshalByRefObject
    {
        /// <summary>
        /// Set by Write; List and New resolve type names against it, so Write must load it before
        /// they run.
        /// </summary>
        private Assembly _Model;

        /// <summary>
        /// The id numbered n.
        /// </summary>
        public static Guid Id(int n)
        {
            // n fills the first field and all other parts are zero, so Id(10) is
            // 0000000a-0000-0000-0000-000000000000.
            return new Guid(n, 0, 0, new byte[8]);
        }

        public Dictionary<string, byte[]> Write(string modelPath)
        {
            _Model = Assembly.LoadFrom(modelPath);
            // This folder appears twice: as the restore list's RootFolder and as the only object
            // of the trees-only request.
            object folder = New("SPWrappers.BackupSet.BackupSetPBFolder", new
                {
                    Id = Id(32), ParentWeb = Id(30), ParentList = Id(31), ContainingDocumentLibrary = Id(31), Name = "Documents", WebRelativeUrl = "Documents"
                });
            // The file lies in folder Id(32) and refers to list item Id(34), which appears next in
            // the restore objects.
            object file = New("SPWrappers.BackupSet.BackupSetPBFile", new { Id = Id(33), ParentFolder = Id(32), Name = "a.txt", ListItemUniqueId = Id(34), Length = 5L });
            // The order here (web, list, file, list item) is the order the test expects back after
            // the upgrade.
            IList restoreObjects = List("PBSerializedObject",
                                        New("SPWrappers.BackupSet.BackupSetPBWeb", new { Id = Id(30), Title = "Root", ServerRelativeUrl = "/", IsRootWeb = true }),
                                        New("SPWrappers.BackupSet.BackupSetPBList", new { Id = Id(31), Title = "Documents", ParentWeb = Id(30), ListTemplateType = 101, RootFolder = folder }),
                                        file,
                                        New("SPWrappers.BackupSet.BackupSetPBListItem", new { Id = Id(34), OrdinalId = 1, Name = "1", ParentList = Id(31) }));
            // The search result shares Id(33) with the file.
            object searchResult = New("Partial.SearchResult", new { Id = Id(33), Title = "a.txt", Url = "/Documents/a.txt" });
            // Requests become dictionaries of named values and operations become bare lists, each
            // serialized with Release11SetWriter.Serialize.
            return new Dictionary<string, byte[]>
                       {
                           { "BackupRequest", Release11SetWriter.Serialize(new Dictionary<string, object> { { "ObjectTrees", List("SPWrappers.Live.LivePBWebApplication", Tree(10, null), Tree(20, true)) }, { "Name", "Nightly" } }) },
                           { "RestoreRequest", Release11SetWriter.Serialize(new Dictionary<string, object>
                                                             {
                                                                 { "ObjectTrees", restoreObjects }, { "SearchResults", List("Partial.SearchResult", searchResult) },
                                                                 { "TargetParentTree", Tree(40, null) }, { "Overwrite", true }
                                                             }) },
                           { "RestoreRequestTreesOnly", Release11SetWriter.Serialize(new Dictionary<string, object> { { "ObjectTrees", List("PBSerializedObject", folder) } }) },
                           { "BackupOperation", Release11SetWriter.Serialize(List("SPWrappers.Live.LivePBWebApplication", Tree(50, true))) },
                           { "RestoreOperation", Release11SetWriter.Serialize(List("PBSerializedObject", file)) }
                       };
        }

        /// <summary>
        /// A web application (id n) with a site whose root web has a selected subweb the user may
        /// not select as a whole and a selected document library (ids n + 1 to n + 5).
        /// </summary>
        private object Tree(int n, bool? selected)
        {
            // A selected list whose root folder refers back to the list as its document library.
            object list = New("SPWrappers.Live.LivePBList", new
                {
                    Id = Id(n + 4), Selected = (bool?)true, RootFolder = New("SPWrappers.Live.LivePBFolder", new { Id = Id(n + 5), ContainingDocumentLibrary = Id(n + 4) })
                });
            // The root web is selectable as a whole and holds the list plus one selected subweb
            // with no SelectedAllowed.
            object rootWeb = New("SPWrappers.Live.LivePBWeb", new
                {
                    Id = Id(n + 2), SelectedAllowed = true, Lists = new[] { list }, Webs = new[] { New("SPWrappers.Live.LivePBWeb", new { Id = Id(n + 3), Selected = (bool?)true }) }
                });
            return New("SPWrappers.Live.LivePBWebApplication", new
                {
                    Id = Id(n), Selected = selected, Sites = new[] { New("SPWrappers.Live.LivePBSite", new { Id = Id(n + 1), SelectedAllowed = true, RootWeb = rootWeb }) }
                });
        }

        private IList List(string typeName, params object[] items)
        {
            // Builds List<T> for the model type named under the Melretro.Pointbackup.Shared
            // namespace; throwOnError makes a wrong name fail here.
            var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(_Model.GetType("Melretro.Pointbackup.Shared." + typeName, true)));
            foreach (object item in items)
                list.Add(item);
            return list;
        }

        private object New(string typeName, object values)
        {
            // Hands the model type resolved from the short name and the anonymous object's values
            // to Release11SetWriter.Create.
            return Release11SetWriter.Create(_Model.GetType("Melretro.Pointbackup.Shared." + typeName, true), values);
        }
    }
}
