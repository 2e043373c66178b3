/*
 * Runs the upgrade tool as a child process under mono against backup sets written in the earlier
 * release's layout, then compares file snapshots taken before and after the run. The constructor
 * copies the built tool into a fresh temporary folder, so the tool's debug logs land in that copy,
 * and Dispose deletes the folder. Sets are written by Release11SetWriter, created inside an
 * AppDomain of its own that is unloaded afterwards. Snapshot and Subset turn folder trees into
 * sorted maps from relative path to Base64 content, so whole trees are compared with one
 * Assert.Equal.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using Melretro.Pointbackup.Shared;
using Melretro.Pointbackup.Shared.Helpers;
using Melretro.Pointbackup.Shared.SPWrappers.BackupSet;
using Xunit;

namespace Pointbackup.Tests
{
    /// <summary>
    /// Runs UpgradeBackupSets.exe (and through it ExportBackupSetService.exe) under mono on a
    /// temporary copy of the tool and on sample 1.1 sets, and checks the folders it leaves.
    /// </summary>
    public class UpgradeBackupSetsTests : IDisposable
    {
        private const string MetadataFile = "PartialBackupSetMetadata.dat";
        private const int ExitFailed = 255; // Environment.Exit(-1) as the parent process sees it

        /// <summary>
        /// A GUID-named folder per test instance keeps tests from sharing a tool copy or sample
        /// sets.
        /// </summary>
        private readonly string _Temp = Path.Combine(Path.GetTempPath(), "upgrade-" + Guid.NewGuid().ToString("N"));
        private readonly string _Tool;
        private readonly string _Root;

        public UpgradeBackupSetsTests()
        {
            string testDir = AppDomain.CurrentDomain.BaseDirectory;
            // The name of the test folder's parent is taken as the build configuration: a test
            // folder ending in bin/Debug/net48 gives Debug, and the tool is taken from
            // UpgradeBackupSets/bin/Debug/net48 in the folder that holds the test project.
            string config = new DirectoryInfo(testDir).Parent.Name;
            string built = Path.GetFullPath(Path.Combine(testDir, "..", "..", "..", "..", "UpgradeBackupSets", "bin", config, "net48"));
            _Tool = Path.Combine(_Temp, "tool");
            _Root = Path.Combine(_Temp, "sets");
            CopyDirectory(built, _Tool);
            Directory.CreateDirectory(_Root);
        }

        public void Dispose()
        {
            Directory.Delete(_Temp, true);
        }

        [Fact]
        public void UpgradesGoodSetsKeepsOriginalsSkipsTheRestAndRerunChangesNothing()
        {
            Guid goodA = Guid.NewGuid(), goodB = Guid.NewGuid(), failed = Guid.NewGuid(), broken = Guid.NewGuid();
            // The three sets differ only in status 0, 1 and 2; the test expects 0 and 1 to be
            // upgraded and 2 to be skipped as an unsuccessful backup. goodA's file contents are
            // kept for checking later.
            var contents = MakeSet(goodA, 0, false);
            MakeSet(goodB, 1, false);
            MakeSet(failed, 2, false);
            // The tool must also pass over a folder whose name is not a GUID.
            Directory.CreateDirectory(Path.Combine(_Root, "not a guid"));
            // These sample sets are left beside the tests for the README's example.
            string samples = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Release11SampleSets");
            if (Directory.Exists(samples))
                Directory.Delete(samples, true);
            // The samples are copied before the broken set is written, so they hold only the
            // readable sets and the folder that is not a GUID.
            CopyDirectory(_Root, samples);
            // Truncating data block 0 makes the last file's content end short, which the tool
            // reports with "ends after".
            MakeSet(broken, 0, true);
            var originals = Snapshot(_Root);

            // -debug makes both programs write debug logs beside their executables, which are
            // checked further on.
            var run = Run("-backupsetroot", _Root, "-debug");

            // The run as a whole exits with failure even though two sets are upgraded.
            Assert.Equal(ExitFailed, run.Item1);
            Assert.Contains("Directory is from an unsuccessful backup", run.Item2);
            Assert.Contains("ends after", run.Item2);
            foreach (Guid good in new[] { goodA, goodB })
            {
                string set = Path.Combine(_Root, good.ToString());
                Assert.True(File.Exists(Path.Combine(set, MetadataFile)));
                // Each original set is expected under "1.1 backups\<guid>" unchanged, byte for
                // byte.
                Assert.Equal(Subset(originals, good.ToString()), Subset(Snapshot(_Root), Path.Combine("1.1 backups", good.ToString())));
                // 2 webs, 2 lists, 6 folders, 4 files and 6 items, all selected
                Assert.Equal(20, Directory.GetFiles(Path.Combine(set, "Objects")).Length);
            }
            // Each file's text, taken from data block 0, must come out as its own file under
            // Content, named by the file's id.
            foreach (var file in contents)
                Assert.Equal(file.Value, File.ReadAllText(Path.Combine(_Root, goodA.ToString(), "Content", file.Key.ToString())));

            // The subweb's file leads through its folder and list to the subweb, then to the root web.
            var subwebFile = contents.Keys.Select(id => (BackupSetPBFile)ReadObject(goodA, id)).First(f => f.Name == "sub.txt");
            var folder = (BackupSetPBFolder)ReadObject(goodA, subwebFile.ParentFolder);
            var list = (BackupSetPBList)ReadObject(goodA, folder.ParentList);
            var subweb = (BackupSetPBWeb)ReadObject(goodA, list.ParentWeb);
            var rootWeb = (BackupSetPBWeb)ReadObject(goodA, subweb.ParentWeb.Value);
            // The library's root folder names the list itself as its containing document library.
            Assert.Equal(list.Id, list.RootFolder.ContainingDocumentLibrary);
            Assert.True(rootWeb.IsRootWeb && !subweb.IsRootWeb);

            // The failed set is left alone, the broken one is back in place without partial output.
            foreach (Guid kept in new[] { failed, broken })
                Assert.Equal(Subset(originals, kept.ToString()), Subset(Snapshot(_Root), kept.ToString()));
            // Neither the failed set nor the broken one is moved under "1.1 backups".
            Assert.False(Directory.Exists(Path.Combine(_Root, "1.1 backups", failed.ToString())));
            Assert.False(Directory.Exists(Path.Combine(_Root, "1.1 backups", broken.ToString())));
            Assert.True(File.Exists(Path.Combine(_Tool, "UpgradeBackupSets.debug.log")));
            Assert.True(File.Exists(Path.Combine(_Tool, "ExportBackupSetService", "ExportBackupSetService.debug.log")));

            var upgraded = Snapshot(_Root);
            // The second run, without -debug, must report both upgraded sets as already upgraded,
            // still exits with failure while the failed and broken sets remain, and changes no
            // file.
            var rerun = Run("-backupsetroot", _Root);

            Assert.Equal(ExitFailed, rerun.Item1);
            Assert.Contains(string.Format("Skipping directory {0}: Directory has already been upgraded.", Path.Combine(_Root, goodA.ToString())), rerun.Item2);
            Assert.Contains(string.Format("Skipping directory {0}: Directory has already been upgraded.", Path.Combine(_Root, goodB.ToString())), rerun.Item2);
            Assert.Equal(upgraded, Snapshot(_Root));
        }

        [Fact]
        public void BackupSetGuidUpgradesOnlyThatSet()
        {
            Guid chosen = Guid.NewGuid(), other = Guid.NewGuid();
            MakeSet(chosen, 1, false);
            MakeSet(other, 0, false);
            var originals = Snapshot(_Root);

            var run = Run("-backupsetroot", _Root, "-backupsetguid", chosen.ToString());

            // Exit code 0: only the chosen set, with status 1, is processed, so nothing fails.
            Assert.Equal(0, run.Item1);
            Assert.True(Directory.Exists(Path.Combine(_Root, "1.1 backups", chosen.ToString())));
            // Only the chosen set is moved under "1.1 backups" and gets a Content folder; the
            // other set stays byte for byte as it was.
            Assert.True(Directory.Exists(Path.Combine(_Root, chosen.ToString(), "Content")));
            Assert.Equal(Subset(originals, other.ToString()), Subset(Snapshot(_Root), other.ToString()));
        }

        [Theory]
        [InlineData(false, "The root directory backup sets are stored in must be specified")]
        [InlineData(true, "The backup set guid specified is not a valid guid. (-backupsetguid)")]
        public void BadArgumentsPrintTheMessageAndExit(bool withRoot, string message)
        {
            // Without -backupsetroot the tool refuses to run; with a root but an invalid guid its
            // message names the -backupsetguid option.
            var run = withRoot ? Run("-backupsetroot", _Root, "-backupsetguid", "not-a-guid") : Run("-debug");

            Assert.Equal(ExitFailed, run.Item1);
            Assert.Contains(message, run.Item2);
        }

        private Tuple<int, string> Run(params string[] args)
        {
            // The empty working directory makes the child start in this process's current
            // directory.
            return RunProgram(Path.Combine(_Tool, "UpgradeBackupSets.exe"), "", args);
        }

        /// <summary>
        /// Runs the program under mono in workingDirectory ("" for this one) and returns its exit
        /// code and all it wrote.
        /// </summary>
        internal static Tuple<int, string> RunProgram(string program, string workingDirectory, params string[] args)
        {
            return RunProgram(MonoStartInfo(program, workingDirectory, args));
        }

        /// <summary>
        /// Runs the process with its standard input closed and returns its exit code and all it wrote.
        /// </summary>
        internal static Tuple<int, string> RunProgram(ProcessStartInfo info)
        {
            using (var process = Process.Start(info))
            {
                // Closing standard input first means a child that reads input sees end of stream
                // instead of waiting.
                process.StandardInput.Close();
                // Standard output is read asynchronously while standard error is read to the end
                // on this thread, so neither pipe can fill up and stall the child.
                var output = process.StandardOutput.ReadToEndAsync();
                string error = process.StandardError.ReadToEnd();
                Assert.True(process.WaitForExit(120000));
                // The text is all of standard output followed by all of standard error, not
                // interleaved; WaitForExit allows two minutes.
                return Tuple.Create(process.ExitCode, output.Result + error);
            }
        }

        /// <summary>
        /// The program under mono in workingDirectory, its standard streams redirected.
        /// </summary>
        internal static ProcessStartInfo MonoStartInfo(string program, string workingDirectory, params string[] args)
        {
            // The program and each argument are wrapped in double quotes so paths with spaces stay
            // one argument: Run("-backupsetroot", "/t/sets") gives mono
            // "/t/tool/UpgradeBackupSets.exe" "-backupsetroot" "/t/sets".
            return new ProcessStartInfo("mono", "\"" + program + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
                       {
                           UseShellExecute = false,
                           RedirectStandardInput = true,
                           RedirectStandardOutput = true,
                           RedirectStandardError = true,
                           WorkingDirectory = workingDirectory
                       };
        }

        internal static void CopyDirectory(string from, string to)
        {
            Directory.CreateDirectory(to);
            // Each listed path starts with from, so the rest after from.Length, which begins with
            // a separator, is appended to to; from must therefore not end with a separator.
            // Folders are created first so every file's folder exists.
            foreach (string directory in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(to + directory.Substring(from.Length));
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
                File.Copy(file, to + file.Substring(from.Length));
        }

        private PBSerializedObject ReadObject(Guid set, Guid id)
        {
            // Objects are stored one per file under Objects, named by their id.
            using (var stream = File.OpenRead(Path.Combine(_Root, set.ToString(), "Objects", id.ToString())))
                return SharedHelper.Convert<PBSerializedObject>(stream);
        }

        private static SortedDictionary<string, string> Snapshot(string root)
        {
            // Keys are paths relative to root without the leading separator, and values are Base64
            // of the exact bytes, so equal maps mean equal trees.
            return new SortedDictionary<string, string>(Directory.GetFiles(root, "*", SearchOption.AllDirectories)
                .ToDictionary(f => f.Substring(root.Length + 1), f => Convert.ToBase64String(File.ReadAllBytes(f))));
        }

        private static SortedDictionary<string, string> Subset(IDictionary<string, string> snapshot, string folder)
        {
            // Keeps the entries below folder and strips the folder and its separator, so "1.1
            // backups/<guid>/x" and "<guid>/x" both become "x". The separator in the prefix keeps
            // a longer sibling name from matching.
            return new SortedDictionary<string, string>(snapshot.Where(e => e.Key.StartsWith(folder + Path.DirectorySeparatorChar))
                .ToDictionary(e => e.Key.Substring(folder.Length + 1), e => e.Value));
        }

        /// <summary>
        /// Writes a 1.1 set in its own AppDomain: there "PBShared" is the earlier release's data
        /// model that the helper carries, not the current release the test domain binds to.
        /// </summary>
        private Dictionary<Guid, string> MakeSet(Guid set, int status, bool truncateContent)
        {
            // The model assembly is taken from the tool copy's ExportBackupSetService folder. The
            // returned map of file id to content is serializable, so it comes back into this
            // domain as a copy.
            return InRelease11Domain((Release11SetWriter writer) => writer.Write(Path.Combine(_Tool, "ExportBackupSetService", "PBShared.dll"),
                                                                                 Path.Combine(_Root, set.ToString()), status, truncateContent));
        }

        /// <summary>
        /// Calls write on a writer made in an AppDomain of its own, which the writer loads the
        /// earlier release's data model into.
        /// </summary>
        internal static TResult InRelease11Domain<TWriter, TResult>(Func<TWriter, TResult> write)
            where TWriter : MarshalByRefObject
        {
            // The new domain reuses this domain's setup information, so it can find the test
            // assembly that holds TWriter.
            AppDomain domain = AppDomain.CreateDomain("Release11", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // TWriter is a MarshalByRefObject, so CreateInstanceAndUnwrap gives a proxy and
                // write runs inside the new domain.
                return write((TWriter)domain.CreateInstanceAndUnwrap(typeof(TWriter).Assembly.FullName, typeof(TWriter).FullName));
            }
            finally
            {
                // Unloading in finally releases the new domain, and the assemblies loaded into it,
                // even if writing throws.
                AppDomain.Unload(domain);
            }
        }
    }

    /// <summary>
    /// Writes a partial backup set as the earlier release laid it out: the metadata, one object
    /// file per site and web, and the file contents in data block 0. The set holds a site with a
    /// root web and a subweb, each with a document library holding a file and a folder with a file.
    /// </summary>
    public class Release11SetWriter : MarshalByRefObject
    {
        private Assembly _Model;
        /// <summary>
        /// All file contents go into this stream in order; each file records the stream's position
        /// before its bytes are appended.
        /// </summary>
        private readonly MemoryStream _Block = new MemoryStream();
        private readonly Dictionary<Guid, string> _Contents = new Dictionary<Guid, string>();

        public Dictionary<Guid, string> Write(string modelPath, string setDirectory, int status, bool truncateContent)
        {
            // The model must be loaded before any New call, since New looks up every type in it.
            _Model = Assembly.LoadFrom(modelPath);
            Guid site = Guid.NewGuid(), rootWeb = Guid.NewGuid(), subweb = Guid.NewGuid();
            Directory.CreateDirectory(Path.Combine(setDirectory, "Objects"));
            Directory.CreateDirectory(Path.Combine(setDirectory, "Data"));

            Save(Path.Combine(setDirectory, "Objects", site.ToString()), New("InternalSPWrappers.InternalPBSite", new
                {
                    Id = site, RootWeb = rootWeb, AllWebs = new object[] { rootWeb, subweb }, Selected = true,
                    Owner = New("InternalSPWrappers.InternalPBUser", new { Id = 1 }),
                    SystemAccount = New("InternalSPWrappers.InternalPBUser", new { Id = 2 }),
                    Quota = New("InternalSPWrappers.InternalPBQuota", new { QuotaId = (ushort)1 })
                }));
            // The root web lists the subweb as its child, and the subweb names the root web as its
            // parent.
            Save(Path.Combine(setDirectory, "Objects", rootWeb.ToString()), Web(rootWeb, null, new object[] { subweb }, "/", "root.txt"));
            Save(Path.Combine(setDirectory, "Objects", subweb.ToString()), Web(subweb, rootWeb, new object[0], "/sub", "sub.txt"));
            // Block 0 is written after both webs have added their files; with truncateContent the
            // last 3 bytes are cut, so a 200-byte block is written as 197 bytes.
            File.WriteAllBytes(Path.Combine(setDirectory, "Data", "0"), _Block.ToArray().Take((int)_Block.Length - (truncateContent ? 3 : 0)).ToArray());
            // The status arrives as an int and Create turns it into the property's enum.
            Save(Path.Combine(setDirectory, "PartialBackupSetMetadata.dat"), New("PartialBackupSetMetadata", new
                {
                    OperationStatus = status,
                    OperationData = New("PartialBackupOperationData", new { StartTime = DateTime.Now, EndTime = DateTime.Now, Sites = new object[] { site } })
                }));
            return _Contents;
        }

        private object Web(Guid id, Guid? parent, object[] webs, string url, string fileName)
        {
            // Builds a web whose root folder holds a "Documents" library folder with one file and
            // a subfolder with another, plus a list with one item per file and one folder item.
            // Each file's item id goes into its vti_replid property, linking file to item.
            Guid list = Guid.NewGuid(), libraryFolder = Guid.NewGuid(), subFolder = Guid.NewGuid(), webFolder = Guid.NewGuid();
            Guid firstItem = Guid.NewGuid(), secondItem = Guid.NewGuid();
            object library = New("InternalSPWrappers.InternalPBFolder", new
                {
                    Id = libraryFolder, Name = "Documents", WebRelativeUrl = "Documents", ParentWeb = id, ParentFolder = webFolder,
                    ParentListId = list, ContainingDocumentLibrary = list, Selected = true,
                    Files = new[] { NewFile(libraryFolder, fileName, firstItem) },
                    SubFolders = new[]
                        {
                            New("InternalSPWrappers.InternalPBFolder", new
                                {
                                    Id = subFolder, Name = "Folder", WebRelativeUrl = "Documents/Folder", ParentWeb = id, ParentFolder = libraryFolder,
                                    ParentListId = list, ContainingDocumentLibrary = list, Selected = true,
                                    Files = new[] { NewFile(subFolder, "in-folder-" + fileName, secondItem) }
                                })
                        }
                });
            return New("InternalSPWrappers.InternalPBWeb", new
                {
                    Id = id, Title = "Web " + url, ServerRelativeUrl = url, IsRootWeb = parent == null, ParentWeb = parent, Webs = webs, Selected = true,
                    Navigation = New("InternalSPWrappers.InternalPBNavigation", new { }),
                    RegionalSettings = New("InternalSPWrappers.InternalPBRegionalSettings", new { }),
                    RootFolder = New("InternalSPWrappers.InternalPBFolder", new { Id = webFolder, ParentWeb = id, Selected = true, SubFolders = new[] { library } }),
                    Lists = new[]
                        {
                            New("InternalSPWrappers.InternalPBList", new
                                {
                                    Id = list, Title = "Documents", ParentWeb = id, RootFolder = libraryFolder, BaseTemplate = 101, Selected = true,
                                    Items = new[] { Item(firstItem, 1), Item(secondItem, 2) },
                                    Folders = new[] { Item(Guid.NewGuid(), 3) }
                                })
                        }
                });
        }

        private object Item(Guid id, int ordinal)
        {
            // Name is the ordinal as text, so items are numbered 1, 2 and 3 within each list.
            return New("InternalSPWrappers.InternalPBListItem", new { Id = id, OrdinalId = ordinal, Name = ordinal.ToString(), Selected = true });
        }

        private object NewFile(Guid folder, string name, Guid item)
        {
            Guid id = Guid.NewGuid();
            // The content includes the file id, so no two files hold the same text.
            byte[] content = Encoding.UTF8.GetBytes("content of " + name + " " + id);
            _Contents[id] = Encoding.UTF8.GetString(content);
            var file = New("InternalSPWrappers.InternalPBFile", new
                {
                    Id = id, Name = name, ParentFolder = folder, Length = (long)content.Length, WriteBlock = 0, WriteBlockPosition = _Block.Position,
                    Properties = new Hashtable { { "vti_replid", "rid:{" + item + "}" } }, Selected = true
                });
            _Block.Write(content, 0, content.Length);
            return file;
        }

        private object New(string typeName, object values)
        {
            // GetType is told to throw, so a wrong type name fails at once instead of giving null.
            return Create(_Model.GetType("Melretro.Pointbackup.Service.Backup.Partial." + typeName, true), values);
        }

        /// <summary>
        /// A model object with the anonymous object's values: ints become enum values, arrays
        /// become the property's list.
        /// </summary>
        internal static object Create(Type type, object values)
        {
            object target = Activator.CreateInstance(type);
            foreach (PropertyInfo source in values.GetType().GetProperties())
            {
                // Each property of the anonymous object must exist by name on the model type.
                PropertyInfo property = type.GetProperty(source.Name);
                object value = source.GetValue(values, null);
                // Enum.ToObject turns an int such as status 1 into the enum value 1.
                if (property.PropertyType.IsEnum)
                    value = Enum.ToObject(property.PropertyType, value);
                else if (value is object[])
                {
                    // An object[] is copied into a new instance of the property's type, which
                    // therefore needs a parameterless constructor and must implement IList.
                    var list = (IList)Activator.CreateInstance(property.PropertyType);
                    foreach (object element in (object[])value)
                        list.Add(element);
                    value = list;
                }
                property.SetValue(target, value, null);
            }
            return target;
        }

        private static void Save(string path, object graph)
        {
            File.WriteAllBytes(path, Serialize(graph));
        }

        internal static byte[] Serialize(object graph)
        {
            using (var stream = new MemoryStream())
            {
                // BinaryFormatter records the assembly and type names of the model loaded in this
                // domain, so the files name the earlier release's types.
                new BinaryFormatter().Serialize(stream, graph);
                return stream.ToArray();
            }
        }
    }
}
