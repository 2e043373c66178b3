/*
 * Runs the backup service program as a child process against a private temporary copy and checks
 * what it writes to disk and prints. Each test gets its own temp tree. The constructor copies the
 * built program into tool, makes the set root and a tmp folder, and writes source data plus
 * machine and farm description files, which StartInfo points the child at through environment
 * variables. Dispose deletes the whole tree. The tests back up, list, import or extract farm files
 * through command-line switches, check exit codes and output, and read the resulting .pb files,
 * metadata and farm files back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Melretro.IO;
using Melretro.Pointbackup.Service.Backup.VSS.Helpers;
using Melretro.Pointbackup.Shared;
using Melretro.Pointbackup.Shared.Helpers;
using Melretro.Pointbackup.Shared.Service.Backup.VSS;
using Xunit;

namespace Pointbackup.Tests
{
    /// <summary>
    /// Runs PBBackupService.exe under mono on a temporary copy, with the VSS and farm
    /// stand-ins answering from descriptions the test writes (a SQL writer database and a web
    /// application's folders on this machine), checks the backup sets it leaves, and reads them
    /// back through its list, import and farm configuration file commands.
    /// </summary>
    public class BackupServiceTests : IDisposable
    {
        private const int ExitFailed = 255; // Environment.Exit(-1) as the parent process sees it
        /// <summary>
        /// Writer id written into machine.xml. It reappears in the writer metadata file name and
        /// selects the SQL components from set metadata.
        /// </summary>
        private static readonly Guid SqlWriter = new Guid("a65faa63-5ea8-4ebc-9dbd-a0c4db26912a");

        /// <summary>
        /// A fresh unique folder per test instance, so tests never see each other's sets or program
        /// copies.
        /// </summary>
        private readonly string _Temp = Path.Combine(Path.GetTempPath(), "backupservice-" + Guid.NewGuid().ToString("N"));
        private readonly string _Tool;
        private readonly string _Root;
        private readonly string _Data;
        /// <summary>
        /// Set folders keep each component's files under a subfolder named after this machine.
        /// </summary>
        private readonly string _Host = Environment.MachineName;

        public BackupServiceTests()
        {
            // The build configuration is the name of the folder above the test output folder. For
            // a base directory ending bin/Debug/net48 it is Debug, and the four .. steps climb out
            // of net48, Debug, bin and the test project folder to reach the service's output for
            // the same configuration.
            string testDir = AppDomain.CurrentDomain.BaseDirectory;
            string config = new DirectoryInfo(testDir).Parent.Name;
            string built = Path.GetFullPath(Path.Combine(testDir, "..", "..", "..", "..", "PBBackupService", "bin", config, "net48"));
            _Tool = Path.Combine(_Temp, "tool");
            _Root = Path.Combine(_Temp, "sets");
            _Data = Path.Combine(_Temp, "data");
            // The program runs from this copy, so config edits and the Operations folder a test
            // produces stay inside the temp tree.
            UpgradeBackupSetsTests.CopyDirectory(built, _Tool);
            // Target of TMPDIR in StartInfo.
            Directory.CreateDirectory(Path.Combine(_Temp, "tmp"));
            Directory.CreateDirectory(_Root);
            MakeData(_Data);
        }

        public void Dispose()
        {
            Directory.Delete(_Temp, true);
        }

        /// <summary>
        /// First backs up both components in full and compares each .pb file and the recorded sizes
        /// with the sources. Then it changes one web file, adds another and takes an encrypted
        /// differential. It checks that only those two files are written, that they decrypt with
        /// the key, and that the differential metadata points back at the full set.
        /// </summary>
        [Fact]
        public void FullThenEncryptedDifferentialBackUpTheComponentsAndTheFarmConfiguration()
        {
            // A copy of the data is left beside the tests for the README's example.
            string sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BackupServiceSample");
            if (Directory.Exists(sample))
                Directory.Delete(sample, true);
            MakeData(sample);

            // Run with -debug; the test later expects a debug log beside the program.
            var full = Run("-backup", "-backupsetroot", _Root, "-components", "WSS_Content,WebApp_SharePoint80", "-debug");

            Assert.Equal(0, full.Item1);
            string set = Directory.GetDirectories(_Root).Single();
            Assert.Contains(set, full.Item2);
            foreach (string file in new[] { "content.mdf", "content.ldf" })
                Assert.Equal(File.ReadAllBytes(Path.Combine(_Data, "sql", file)), ReadBackupFile(Path.Combine(set, _Host, "WSS_Content", file + ".pb"), null));
            string web = Path.Combine(_Data, "web");
            // The web folder's tree is mirrored with .pb appended to each name: web.config,
            // sub/a.txt and sub/deep/b.txt.
            Assert.Equal(Files(web).Select(f => f + ".pb"), Files(Path.Combine(set, _Host, "WebApp_SharePoint80")));
            foreach (string file in Files(web))
                Assert.Equal(File.ReadAllBytes(Path.Combine(web, file)), ReadBackupFile(Path.Combine(set, _Host, "WebApp_SharePoint80", file + ".pb"), null));
            Assert.True(File.Exists(Path.Combine(set, _Host + ".BackupComponents_Full.xml")));
            Assert.True(File.Exists(Path.Combine(set, _Host + "." + SqlWriter + ".WriterMetadata_Full.xml")));
            // The configuration element's text from farm.xml is stored gzipped in SPFarm.pbfc.
            Assert.Equal("farm object text", Gunzip(File.ReadAllBytes(Path.Combine(set, "SPBFarmConfiguration", "SPFarm.pbfc"))));
            Assert.True(File.Exists(Path.Combine(_Tool, "PBBackupService.debug.log")));

            var fullSet = VssBackupSetHelper.GetVssBackupSets(new List<VssBackupSetRequest> { Request(set) }).Single();
            Assert.Equal(VssBackupType.Full, fullSet.BackupType);
            // The component's recorded size is the sum of its source files: 200000 + 3000 = 203003
            // bytes.
            Assert.Equal(new FileInfo(Path.Combine(_Data, "sql", "content.mdf")).Length + new FileInfo(Path.Combine(_Data, "sql", "content.ldf")).Length,
                         fullSet.VssComponents.Single(c => c.Name == "WSS_Content").TotalFileUncompressedBytes);
            // For the web application the sources total 17 + 1 + 1 = 19 bytes (web.config, a.txt
            // and b.txt, written as UTF-8 without a byte order mark).
            Assert.Equal(Files(web).Sum(f => new FileInfo(Path.Combine(web, f)).Length),
                         fullSet.VssComponents.Single(c => c.Name == "WebApp_SharePoint80").TotalFileUncompressedBytes);

            File.WriteAllText(Path.Combine(web, "sub", "a.txt"), "changed a");
            // The later timestamp keeps the rewrite visible in the file time even when it lands
            // within the file system's timestamp resolution of the full pass.
            File.SetLastWriteTimeUtc(Path.Combine(web, "sub", "a.txt"), DateTime.UtcNow.AddMinutes(1));
            File.WriteAllText(Path.Combine(web, "sub", "deep", "c.txt"), "new c");
            // web.config and b.txt are untouched, so this set must leave them out.
            var diff = Run("-backup", "-backupsetroot", _Root, "-components", "WSS_Content,WebApp_SharePoint80", "-differential", "-encryptionkey", "s3cret");

            Assert.Equal(0, diff.Item1);
            string diffSet = Directory.GetDirectories(_Root).Single(d => d != set);
            string diffWeb = Path.Combine(diffSet, _Host, "WebApp_SharePoint80");
            Assert.Equal(new[] { Path.Combine("sub", "a.txt.pb"), Path.Combine("sub", "deep", "c.txt.pb") }, Files(diffWeb));
            // The stored bytes must not contain the plaintext, which shows the content is
            // encrypted.
            Assert.DoesNotContain("changed a", Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(diffWeb, "sub", "a.txt.pb"))));
            Assert.Equal("changed a", Encoding.UTF8.GetString(ReadBackupFile(Path.Combine(diffWeb, "sub", "a.txt.pb"), "s3cret")));
            Assert.Equal("new c", Encoding.UTF8.GetString(ReadBackupFile(Path.Combine(diffWeb, "sub", "deep", "c.txt.pb"), "s3cret")));
            // A differential set keeps Diff metadata only.
            Assert.False(File.Exists(Path.Combine(diffSet, "VssBackupMetadata_Full.pb")));
            var fullMetadata = VssBackupSetHelper.GetVssBackupSetMetadata(new DiskStorageOptions(), Request(set), "VssBackupMetadata_Full.pb");
            var diffMetadata = VssBackupSetHelper.GetVssBackupSetMetadata(new DiskStorageOptions(), Request(diffSet), "VssBackupMetadata_Diff.pb");
            // The differential records which full set it builds on.
            Assert.Equal(fullMetadata.BackupSetGuid, diffMetadata.LastFullBackupSetGuid);
            // a set written without a server name, read through the server name overload
            Assert.Equal(fullMetadata.BackupSetGuid, VssBackupSetHelper.GetVssBackupSetMetadata(new DiskStorageOptions(), (string)null, Request(set)).BackupSetGuid);
            // The SQL database's backup stamp from the full pass must be the one the differential
            // carries.
            string stamp = fullMetadata.GetVssComponentsForWriter(SqlWriter).Single().BackupStamp;
            Assert.False(string.IsNullOrEmpty(stamp));
            Assert.Equal(stamp, diffMetadata.GetVssComponentsForWriter(SqlWriter).Single().BackupStamp);
        }

        /// <summary>
        /// Each refused case must exit with the failure code, print its message and create no set
        /// folder under the root.
        /// </summary>
        [Theory]
        [InlineData(true, "Nope", "This server has no component 'Nope'.")]
        [InlineData(true, "", "The components to back up must be named. (-components)")]
        [InlineData(false, "WSS_Content", "The root directory the backup set is written under must be specified. (-backupsetroot)")]
        public void RefusedArgumentsPrintTheMessageAndExit(bool withRoot, string components, string message)
        {
            // The last case leaves out -backupsetroot and its value altogether.
            var run = withRoot ? Run("-backup", "-backupsetroot", _Root, "-components", components) : Run("-backup", "-components", components);

            Assert.Equal(ExitFailed, run.Item1);
            Assert.Contains(message, run.Item2);
            Assert.Empty(Directory.GetDirectories(_Root));
        }

        /// <summary>
        /// A differential of a component that has no full set yet is written as a full pass, with a
        /// notice naming the root and the component.
        /// </summary>
        [Fact]
        public void DifferentialWithoutAFullSetEscalatesToFull()
        {
            var run = Run("-backup", "-backupsetroot", _Root, "-components", "WebApp_SharePoint80", "-differential");

            Assert.Equal(0, run.Item1);
            Assert.Contains("There is no full backup set in " + _Root + ", so component WebApp_SharePoint80 is backed up in full.", run.Item2);
            string set = Directory.GetDirectories(_Root).Single();
            Assert.True(File.Exists(Path.Combine(set, "VssBackupMetadata_Full.pb")));
            Assert.Equal(Files(Path.Combine(_Data, "web")).Select(f => f + ".pb"), Files(Path.Combine(set, _Host, "WebApp_SharePoint80")));
        }

        /// <summary>
        /// Starts the program without a command so it hosts its service on a free port, then checks
        /// that it accepts a connection. It then closes standard input and expects the program to
        /// exit cleanly within 60 seconds.
        /// </summary>
        [Fact]
        public void WithoutACommandItServesUntilStandardInputCloses()
        {
            int port = WcfBrokerTests.FreePort();
            string configFile = Path.Combine(_Tool, "PBBackupService.exe.config");
            // Swaps the port in the copied config by text replacement, which only takes effect if
            // the file holds exactly that attribute text.
            File.WriteAllText(configFile, File.ReadAllText(configFile).Replace("key=\"backupServiceTcpPort\" value=\"8201\"", "key=\"backupServiceTcpPort\" value=\"" + port + "\""));

            using (var process = Process.Start(StartInfo()))
            {
                // The first output line must name the listening port.
                Assert.Contains(":" + port, process.StandardOutput.ReadLine());
                using (var client = new TcpClient())
                {
                    client.Connect("127.0.0.1", port);
                }
                process.StandardInput.Close();
                Assert.True(process.WaitForExit(60000));
                Assert.Equal(0, process.ExitCode);
            }
        }

        /// <summary>
        /// Two real sets plus an empty folder and a folder holding only a text file; only the two
        /// sets may appear.
        /// </summary>
        [Fact]
        public void ListingShowsTheSetsWithBothPassesMergedAndLeavesOtherFoldersOut()
        {
            var sets = MakeSets();
            Directory.CreateDirectory(Path.Combine(_Root, "empty"));
            Directory.CreateDirectory(Path.Combine(_Root, "notaset"));
            File.WriteAllText(Path.Combine(_Root, "notaset", "readme.txt"), "not a set");

            var run = Run("-listbackupsets", "-backupsetroot", _Root);

            Assert.Equal(0, run.Item1);
            var lines = run.Item2.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            // Header lines are the ones that are not indented. Their first word is the set folder
            // name, compared as sorted lists.
            Assert.Equal(new[] { sets.Item1, sets.Item2 }.Select(Path.GetFileName).OrderBy(n => n),
                         lines.Where(l => !l.StartsWith(" ")).Select(l => l.Split(' ')[0]).OrderBy(n => n));
            // The two-pass set lists the components of its Full and Diff passes together under one
            // Differential header.
            foreach (var set in new[] { Tuple.Create(sets.Item1, "Full", "WSS_Content"), Tuple.Create(sets.Item2, "Differential", "WebApp_SharePoint80, WSS_Content") })
                Assert.Contains(string.Join(Environment.NewLine, Path.GetFileName(set.Item1) + " " + set.Item2 + " version 3.1.5.0", "  components: " + set.Item3,
                                            "  full farm restore eligible: False, search restore eligible: False", "  farm configuration files: SPFarm.pbfc"), run.Item2);
        }

        /// <summary>
        /// Imports the two-pass set and expects one operation file under Operations, named by a new
        /// operation GUID that differs from the set's own. The operation must point at the set by
        /// root, folder name and set GUID, and list the components of both passes.
        /// </summary>
        [Fact]
        public void ImportKeepsTheOperationOfBothPassesUnderANewGuid()
        {
            string set = MakeSets().Item2;

            var run = Run("-importbackupset", "-backupsetroot", _Root, "-backupsetdirectory", Path.GetFileName(set));

            Assert.Equal(0, run.Item1);
            string kept = Directory.GetFiles(Path.Combine(_Tool, "Operations")).Single();
            VssOperationConfig operation;
            using (var stream = File.OpenRead(kept))
                operation = SharedHelper.Convert<VssOperationConfig>(stream);
            // The printed output is the new GUID followed by the component line.
            Assert.Equal(operation.OperationGuid + Environment.NewLine + "  components: WSS_Content, WebApp_SharePoint80" + Environment.NewLine, run.Item2);
            Assert.Equal(operation.OperationGuid + ".op", Path.GetFileName(kept));
            Assert.NotEqual(VssBackupSetHelper.GetVssBackupSetMetadata(new DiskStorageOptions(), Request(set), "VssBackupMetadata_Diff.pb").OperationGuid, operation.OperationGuid);
            Assert.Equal(new Guid(Path.GetFileName(set)), operation.OperationBackupSetGuid);
            Assert.Equal(_Root, operation.RequestBackupSetRoot);
            Assert.Equal(Path.GetFileName(set), operation.BackupSetDirectoryName);
            // Ordinal order puts WSS_Content first because S sorts before e, so the check does not
            // depend on the order the passes were merged in.
            Assert.Equal(new[] { "WSS_Content", "WebApp_SharePoint80" }, operation.Components.Select(c => c.Name).OrderBy(n => n, StringComparer.Ordinal));
        }

        /// <summary>
        /// Puts a plain XML file next to SPFarm.pbfc in the set's farm folder and fetches both. The
        /// .pbfc comes back byte for byte and the other file comes back gzipped.
        /// </summary>
        [Fact]
        public void FarmConfigFileGivesPbfcFilesAsTheyAreAndOtherFilesGzipped()
        {
            Assert.Equal(0, Run("-backup", "-backupsetroot", _Root, "-components", "WebApp_SharePoint80").Item1);
            string set = Directory.GetDirectories(_Root).Single();
            string folder = Path.Combine(set, "SPBFarmConfiguration");
            File.Copy(Path.Combine(_Data, "farm.xml"), Path.Combine(folder, "Topology.xml"));

            foreach (string file in new[] { "SPFarm.pbfc", "Topology.xml" })
            {
                string output = Path.Combine(_Temp, file + ".out");
                Assert.Equal(0, Run("-farmconfigfile", "-backupsetroot", _Root, "-backupsetdirectory", Path.GetFileName(set), "-file", file, "-out", output).Item1);
                byte[] fetched = File.ReadAllBytes(output);
                Assert.Equal(File.ReadAllBytes(Path.Combine(folder, file)), file.EndsWith(".pbfc") ? fetched : Encoding.UTF8.GetBytes(Gunzip(fetched)));
            }
        }

        /// <summary>
        /// Every command gets the same -file and -out arguments. -listbackupsets also loses its
        /// -backupsetroot, and a given name adds -backupsetdirectory. Each case must fail with its
        /// message and leave no Operations folder.
        /// </summary>
        [Theory]
        [InlineData("-listbackupsets", null, "The root directory of the backup sets must be specified. (-backupsetroot)")]
        [InlineData("-importbackupset", "notaset", "notaset skipped during import.  Metadata file not found.")]
        [InlineData("-farmconfigfile", "notaset", "notaset/SPBFarmConfiguration/SPFarm.pbfc")]
        public void MissingArgumentsAndFoldersThatAreNoSetPrintTheMessageAndExit(string command, string name, string message)
        {
            Directory.CreateDirectory(Path.Combine(_Root, "notaset"));
            var args = new List<string> { command, "-backupsetroot", _Root, "-file", "SPFarm.pbfc", "-out", Path.Combine(_Temp, "out") };
            // RemoveRange(1, 2) drops -backupsetroot and the root path that follows it.
            if (command == "-listbackupsets")
                args.RemoveRange(1, 2);
            if (name != null)
                args.AddRange(new[] { "-backupsetdirectory", name });

            var run = Run(args.ToArray());

            Assert.Equal(ExitFailed, run.Item1);
            Assert.Contains(message, run.Item2);
            Assert.False(Directory.Exists(Path.Combine(_Tool, "Operations")));
        }

        /// <summary>
        /// A full set of WSS_Content, then a set whose differential escalates WebApp_SharePoint80 to
        /// a Full pass beside the Diff pass of WSS_Content.
        /// </summary>
        private Tuple<string, string> MakeSets()
        {
            // First run: WSS_Content alone, in full.
            Assert.Equal(0, Run("-backup", "-backupsetroot", _Root, "-components", "WSS_Content").Item1);
            string full = Directory.GetDirectories(_Root).Single();
            Assert.Equal(0, Run("-backup", "-backupsetroot", _Root, "-components", "WSS_Content,WebApp_SharePoint80", "-differential").Item1);
            string twoPasses = Directory.GetDirectories(_Root).Single(d => d != full);
            // The second set must hold both the Full and the Diff metadata files.
            Assert.True(File.Exists(Path.Combine(twoPasses, "VssBackupMetadata_Full.pb")) && File.Exists(Path.Combine(twoPasses, "VssBackupMetadata_Diff.pb")));
            return Tuple.Create(full, twoPasses);
        }

        /// <summary>
        /// The machine (one volume, "/", and a SQL writer with one database of two files), the farm
        /// (a web application whose folder has nested files, a configuration object, and a SQL
        /// server at 127.0.0.1 where none listens) and the source files, under dir.
        /// </summary>
        private static void MakeData(string dir)
        {
            Directory.CreateDirectory(Path.Combine(dir, "sql"));
            Directory.CreateDirectory(Path.Combine(dir, "web", "sub", "deep"));
            // The fixed seed makes every call write the same database bytes, so the sample copy
            // matches the data the tests back up.
            var random = new Random(9);
            foreach (var file in new[] { Tuple.Create("content.mdf", 200000), Tuple.Create("content.ldf", 3000) })
            {
                var bytes = new byte[file.Item2];
                random.NextBytes(bytes);
                File.WriteAllBytes(Path.Combine(dir, "sql", file.Item1), bytes);
            }
            File.WriteAllText(Path.Combine(dir, "web", "web.config"), "<configuration />");
            File.WriteAllText(Path.Combine(dir, "web", "sub", "a.txt"), "a");
            File.WriteAllText(Path.Combine(dir, "web", "sub", "deep", "b.txt"), "b");
            // Doubled braces survive string.Format as single braces. {0} is the SQL writer id and
            // {1} the folder of the two database files named as component file specs.
            File.WriteAllText(Path.Combine(dir, "machine.xml"), string.Format(
                @"<machine>
  <provider id=""b5946137-7b9f-4925-af80-51abd60b20d5"" type=""System"" />
  <volume name=""\\?\Volume{{5a1e0c3d-0000-4000-8000-000000000001}}\""><mountPoint>/</mountPoint></volume>
  <writer id=""{0}"" instanceId=""5a1e0c3d-0000-4000-8000-000000000002"" name=""SqlServerWriter"">
    <component logicalPath=""localhost"" name=""WSS_Content"" type=""Database"" caption=""Content database"">
      <file path=""{1}"" spec=""content.mdf"" />
      <file path=""{1}"" spec=""content.ldf"" />
    </component>
  </writer>
</machine>", SqlWriter, Path.Combine(dir, "sql")));
            // {0} is the web application's folder. The configuration element's text is what ends
            // up gzipped in SPFarm.pbfc, and the one-second connect timeout keeps the failed SQL
            // connection attempt short.
            File.WriteAllText(Path.Combine(dir, "farm.xml"), string.Format(
                @"<farm>
  <sqlServer name=""localhost"">
    <connection string=""Data Source=127.0.0.1;Integrated Security=true;Connect Timeout=1""><database>WSS_Content</database></connection>
  </sqlServer>
  <configuration name=""SPFarm"">farm object text</configuration>
  <webApplication component=""WebApp_SharePoint80""><folder>{0}</folder></webApplication>
</farm>", Path.Combine(dir, "web")));
        }

        /// <summary>
        /// Runs the program to completion; Item1 is its exit code and Item2 the output the
        /// assertions search.
        /// </summary>
        private Tuple<int, string> Run(params string[] args)
        {
            return UpgradeBackupSetsTests.RunProgram(StartInfo(args));
        }

        private ProcessStartInfo StartInfo(params string[] args)
        {
            var info = UpgradeBackupSetsTests.MonoStartInfo(Path.Combine(_Tool, "PBBackupService.exe"), "", args);
            // These variables point the program at the machine and farm descriptions. TMPDIR keeps
            // its temporary files inside the test's temp tree, which Dispose removes.
            info.EnvironmentVariables["PB_STANDIN_MACHINE"] = Path.Combine(_Data, "machine.xml");
            info.EnvironmentVariables["PB_STANDIN_FARM"] = Path.Combine(_Data, "farm.xml");
            info.EnvironmentVariables["TMPDIR"] = Path.Combine(_Temp, "tmp");
            return info;
        }

        private VssBackupSetRequest Request(string set)
        {
            // The set GUID is parsed from the folder name, so this works only on set folders named
            // by a GUID.
            return new VssBackupSetRequest(new Guid(Path.GetFileName(set)), new DiskStorageOptions(), _Root, Path.GetFileName(set));
        }

        private static IEnumerable<string> Files(string dir)
        {
            // Returns paths relative to dir, sorted ordinally for stable comparisons. The
            // Substring skips dir plus one separator, so dir must have no trailing separator; for
            // example web/sub/a.txt becomes sub/a.txt.
            return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Select(f => f.Substring(dir.Length + 1)).OrderBy(f => f, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// The content of a .pb backup file (format in FileCopier and VssFileHeader): the header, the
        /// mode and encryption bytes, with AES256 the salt and IV, then the content.
        /// </summary>
        private static byte[] ReadBackupFile(string path, string key)
        {
            byte[] data = File.ReadAllBytes(path);
            // The first four bytes give the header length. For a 100-byte header, the mode byte is
            // at 104, the encryption byte at 105 and plain content starts at 106. With a key, the
            // salt starts at 106, the IV at 122 and the ciphertext at 138.
            int position = 4 + BitConverter.ToInt32(data, 0);
            Assert.Equal(0, data[position]);
            // The encryption byte must be 1 exactly when a key is given.
            Assert.Equal(key == null ? 0 : 1, data[position + 1]);
            position += 2;
            if (key == null)
                return data.Skip(position).ToArray();
            using (var aes = Aes.Create())
            {
                byte[] salt = data.Skip(position).Take(16).ToArray();
                // The key is derived from the password and salt with PBKDF2 at 10000 iterations,
                // giving 32 bytes for AES-256.
                aes.Key = new Rfc2898DeriveBytes(key, salt, 10000).GetBytes(32);
                aes.IV = data.Skip(position + 16).Take(16).ToArray();
                // The ciphertext runs from after the salt and IV to the end of the file and is
                // decrypted in one call, which also strips the padding.
                using (var decryptor = aes.CreateDecryptor())
                    return decryptor.TransformFinalBlock(data, position + 32, data.Length - position - 32);
            }
        }

        private static string Gunzip(byte[] data)
        {
            // Decompresses the data and decodes the result as text, UTF-8 unless a byte order mark
            // says otherwise.
            using (var reader = new StreamReader(new GZipStream(new MemoryStream(data), CompressionMode.Decompress)))
                return reader.ReadToEnd();
        }
    }
}
