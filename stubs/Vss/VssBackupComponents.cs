// Stands in for the Windows VSS requester (IVssBackupComponents, created through VssUtils.LoadImplementation) over the
// machine description (format in MachineDescription.cs). The writers and their components are the description's. A
// snapshot is the live volume: exposing it replaces the empty mount folder with a symbolic link to the volume's first
// mount point, and unexposing removes that link and leaves the empty folder again. A Full backup gives each selected
// component a new backup stamp, which BackupComplete keeps in the stamp file with a hash of each 64 KiB block of the
// component's named files; a Differential whose previous stamp is that one gets the changed blocks as partial files,
// and keeps the previous stamp as its backup stamp.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Xml.Linq;
using WindowsStandIn;

namespace Alphaleonis.Win32.Vss
{
    public static class VssUtils
    {
        public static IVssImplementation LoadImplementation()
        {
            return new VssImplementation();
        }

        private sealed class VssImplementation : IVssImplementation
        {
            public IVssBackupComponents CreateVssBackupComponents()
            {
                return new VssBackupComponents(MachineDescription.Load());
            }
        }
    }

    internal sealed class VssBackupComponents : IVssBackupComponents
    {
        private const int BlockSize = 64 * 1024;
        private const int HashSize = 16;

        private readonly XElement machine;
        private readonly List<IVssExamineWriterMetadata> writerMetadata = new List<IVssExamineWriterMetadata>();
        private readonly List<IVssWriterComponents> writerComponents = new List<IVssWriterComponents>();
        private readonly Dictionary<Guid, XElement> snapshots = new Dictionary<Guid, XElement>();
        private readonly Dictionary<Guid, string> exposedFolders = new Dictionary<Guid, string>();
        private Guid[] enabledWriters;
        private bool partialFileSupport;
        private VssSnapshotContext context;
        private VssBackupType backupType;
        private Guid snapshotSetId;

        internal VssBackupComponents(XElement machine)
        {
            this.machine = machine;
        }

        public IList<IVssExamineWriterMetadata> WriterMetadata { get { return writerMetadata; } }

        public IList<IVssWriterComponents> WriterComponents { get { return writerComponents; } }

        private IEnumerable<SelectedComponent> Selected { get { return writerComponents.SelectMany(w => w.Components).Cast<SelectedComponent>(); } }

        /// <summary>
        /// This stub ignores the document and sets nothing up, and no later call checks that this
        /// one came first, whereas VSS requires InitializeForBackup before the other backup calls.
        /// </summary>
        public void InitializeForBackup(string backupComponentsXml)
        {
            // A new session: nothing to load.
        }

        public void SetContext(VssSnapshotContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// Only the backup type and partial file support are kept here; selectComponents and
        /// backupBootableSystemState are ignored, while VSS takes them into account for the backup.
        /// </summary>
        public void SetBackupState(bool selectComponents, bool backupBootableSystemState, VssBackupType backupType, bool partialFileSupport)
        {
            this.backupType = backupType;
            this.partialFileSupport = partialFileSupport;
        }

        /// <summary>
        /// Only these writers are gathered; without this call, or with no writer named, every writer is.
        /// </summary>
        public void EnableWriterClasses(Guid[] writerClassIds)
        {
            enabledWriters = writerClassIds != null && writerClassIds.Length > 0 ? writerClassIds : null;
        }

        public void GatherWriterMetadata()
        {
            writerMetadata.Clear();
            writerMetadata.AddRange(machine.Elements("writer").Where(w => enabledWriters == null || enabledWriters.Contains((Guid)w.Attribute("id")))
                                           .Select(w => new WriterDocument(w)));
        }

        /// <summary>
        /// The body is empty in this stub; in VSS this call asks each writer for its current state,
        /// which the requester then reads.
        /// </summary>
        public void GatherWriterStatus()
        {
            // The described writers are always stable.
        }

        public void FreeWriterMetadata()
        {
            writerMetadata.Clear();
        }

        public void AddComponent(Guid instanceId, Guid writerId, VssComponentType componentType, string logicalPath, string componentName)
        {
            IVssWMComponent described = writerMetadata.Where(w => w.WriterId == writerId && w.InstanceId == instanceId).SelectMany(w => w.Components)
                .FirstOrDefault(c => c.Type == componentType && c.LogicalPath == (logicalPath ?? string.Empty) && c.ComponentName == componentName);
            if (described == null)
            {
                throw new ArgumentException(string.Format("Writer {0} ({1}) reports no component {2} with logical path '{3}'.", writerId, instanceId, componentName, logicalPath));
            }
            IVssWriterComponents writer = writerComponents.FirstOrDefault(w => w.WriterId == writerId && w.InstanceId == instanceId);
            if (writer == null)
            {
                writer = new SelectedWriter { WriterId = writerId, InstanceId = instanceId };
                writerComponents.Add(writer);
            }
            writer.Components.Add(new SelectedComponent { WriterId = writerId, InstanceId = instanceId, Described = described });
        }

        public void SetPreviousBackupStamp(Guid writerId, VssComponentType componentType, string logicalPath, string componentName, string previousBackupStamp)
        {
            Find(writerId, logicalPath, componentName, true).PreviousBackupStamp = previousBackupStamp;
        }

        public void SetBackupSucceeded(Guid instanceId, Guid writerId, VssComponentType componentType, string logicalPath, string componentName, bool succeeded)
        {
            SelectedComponent component = Find(writerId, logicalPath, componentName, true);
            component.BackupSucceeded = succeeded;
        }

        public bool IsVolumeSupported(string volumeName)
        {
            return MachineDescription.FindVolume(machine, volumeName) != null;
        }

        public IEnumerable<VssProviderProperties> QueryProviders()
        {
            return machine.Elements("provider").Select(p => new VssProviderProperties
            {
                ProviderId = (Guid)p.Attribute("id"),
                ProviderType = (VssProviderType)Enum.Parse(typeof(VssProviderType), (string)p.Attribute("type"))
            }).ToList();
        }

        public Guid StartSnapshotSet()
        {
            snapshotSetId = Guid.NewGuid();
            return snapshotSetId;
        }

        public Guid AddToSnapshotSet(string volumeName, Guid providerId)
        {
            XElement volume = MachineDescription.FindVolume(machine, volumeName);
            if (volume == null || !QueryProviders().Any(p => p.ProviderId == providerId))
            {
                throw new ArgumentException(string.Format("No volume '{0}' or no provider {1} on this machine.", volumeName, providerId));
            }
            Guid snapshotId = Guid.NewGuid();
            snapshots.Add(snapshotId, volume);
            return snapshotId;
        }

        /// <summary>
        /// The writers prepare their selected components: backup stamps, and partial files for a differential.
        /// </summary>
        public void PrepareForBackup()
        {
            XElement stamps = MachineDescription.LoadStamps();
            foreach (SelectedComponent component in Selected)
            {
                if (backupType == VssBackupType.Full)
                {
                    component.BackupStamp = Guid.NewGuid().ToString();
                    component.FileStates = component.Described.Files.Where(f => f.FileSpecification.IndexOfAny(new[] { '*', '?' }) < 0 && File.Exists(GetFilePath(f.Path, f.FileSpecification)))
                        .Select(f => new XElement("file", new XAttribute("path", f.Path), new XAttribute("spec", f.FileSpecification),
                            new XAttribute("length", new FileInfo(GetFilePath(f.Path, f.FileSpecification)).Length),
                            new XAttribute("blocks", Convert.ToBase64String(HashBlocks(GetFilePath(f.Path, f.FileSpecification)).SelectMany(h => h).ToArray())))).ToList();
                }
                else if (backupType == VssBackupType.Differential && component.PreviousBackupStamp != null)
                {
                    component.BackupStamp = component.PreviousBackupStamp;
                    XElement last = stamps.Elements("component").FirstOrDefault(s => component.Is(s) && (string)s.Attribute("stamp") == component.PreviousBackupStamp);
                    foreach (XElement file in partialFileSupport && last != null ? last.Elements("file") : Enumerable.Empty<XElement>())
                    {
                        string range = GetChangedRanges(GetFilePath((string)file.Attribute("path"), (string)file.Attribute("spec")), (long)file.Attribute("length"),
                                                        Convert.FromBase64String((string)file.Attribute("blocks")));
                        if (!string.IsNullOrEmpty(range))
                        {
                            component.PartialFiles.Add(new VssPartialFileInfo { Path = (string)file.Attribute("path"), FileName = (string)file.Attribute("spec"), Range = range, Metadata = string.Empty });
                        }
                    }
                }
            }
        }

        public void DoSnapshotSet()
        {
            XElement missing = snapshots.Values.FirstOrDefault(v => !Directory.Exists(MachineDescription.GetRoot(v)));
            if (missing != null)
            {
                throw new IOException(string.Format("Volume {0} is not mounted at {1}.", missing.Attribute("name"), MachineDescription.GetRoot(missing)));
            }
        }

        /// <summary>
        /// The attributes argument is ignored here, whereas VSS reads it to decide how the snapshot
        /// is exposed.
        /// </summary>
        public string ExposeSnapshot(Guid snapshotId, string pathFromRoot, VssVolumeSnapshotAttributes attributes, string expose)
        {
            if (!Directory.Exists(expose) || Directory.EnumerateFileSystemEntries(expose).Any())
            {
                throw new IOException(string.Format("'{0}' is not an empty folder.", expose));
            }
            string target = MachineDescription.GetRoot(snapshots[snapshotId]);
            target = pathFromRoot == null ? target : Path.Combine(target, pathFromRoot);
            Directory.Delete(expose);
            CheckCall(symlink(target, expose), expose);
            exposedFolders.Add(snapshotId, expose);
            return expose;
        }

        /// <summary>
        /// Removes the link only (never what it points at), and leaves the empty mount folder.
        /// </summary>
        public void UnexposeSnapshot(Guid snapshotId)
        {
            string folder = exposedFolders[snapshotId];
            CheckCall(unlink(folder), folder);
            exposedFolders.Remove(snapshotId);
            Directory.CreateDirectory(folder);
        }

        /// <summary>
        /// Both arguments are ignored in this stub: every snapshot added in this session is dropped
        /// and counted, whatever set id is given, whereas VSS deletes only the set it is asked to
        /// delete.
        /// </summary>
        public int DeleteSnapshotSet(Guid snapshotSetId, bool forceDelete)
        {
            foreach (Guid snapshotId in exposedFolders.Keys.ToList())
            {
                UnexposeSnapshot(snapshotId);
            }
            int deleted = snapshots.Count;
            snapshots.Clear();
            return deleted;
        }

        /// <summary>
        /// The backup components document: the selected components by writer, with their stamps and success.
        /// </summary>
        public string SaveAsXml()
        {
            // The XML has this stub's own element layout, not the backup components document that
            // VSS produces, so it can only be read by code that expects this layout.
            return new XElement("backupComponents", new XAttribute("backupType", backupType), new XAttribute("partialFileSupport", partialFileSupport),
                new XAttribute("context", context), new XAttribute("snapshotSetId", snapshotSetId),
                writerComponents.Select(w => new XElement("writer", new XAttribute("id", w.WriterId), new XAttribute("instanceId", w.InstanceId),
                    w.Components.Cast<SelectedComponent>().Select(c => new XElement("component", new XAttribute("logicalPath", c.LogicalPath),
                        new XAttribute("name", c.ComponentName), new XAttribute("type", c.Described.Type), new XAttribute("backupStamp", c.BackupStamp ?? string.Empty),
                        new XAttribute("previousBackupStamp", c.PreviousBackupStamp ?? string.Empty), new XAttribute("backupSucceeded", c.BackupSucceeded),
                        c.PartialFiles.Select(p => new XElement("partialFile", new XAttribute("path", p.Path), new XAttribute("fileName", p.FileName),
                            new XAttribute("range", p.Range)))))))).ToString();
        }

        /// <summary>
        /// After a Full backup, each component that succeeded keeps its stamp and its files' block hashes as the base
        /// of later differentials.
        /// </summary>
        public void BackupComplete()
        {
            if (backupType == VssBackupType.Full)
            {
                XElement stamps = MachineDescription.LoadStamps();
                foreach (SelectedComponent component in Selected.Where(c => c.BackupSucceeded))
                {
                    stamps.Elements("component").Where(component.Is).Remove();
                    stamps.Add(new XElement("component", new XAttribute("writerId", component.WriterId), new XAttribute("logicalPath", component.LogicalPath),
                        new XAttribute("name", component.ComponentName), new XAttribute("stamp", component.BackupStamp), component.FileStates));
                }
                MachineDescription.SaveStamps(stamps);
            }
        }

        public void AbortBackup()
        {
            // Nothing is kept until BackupComplete.
        }

        /// <summary>
        /// A released session leaves no snapshot exposed.
        /// </summary>
        public void Dispose()
        {
            foreach (Guid snapshotId in exposedFolders.Keys.ToList())
            {
                UnexposeSnapshot(snapshotId);
            }
        }

        private SelectedComponent Find(Guid writerId, string logicalPath, string componentName, bool required)
        {
            SelectedComponent component = Selected.FirstOrDefault(c => c.WriterId == writerId && c.LogicalPath == (logicalPath ?? string.Empty) && c.ComponentName == componentName);
            if (component == null && required)
            {
                throw new ArgumentException(string.Format("Component {0} with logical path '{1}' of writer {2} is not in the backup.", componentName, logicalPath, writerId));
            }
            return component;
        }

        private static string GetFilePath(string path, string fileSpecification)
        {
            return Path.Combine(Environment.ExpandEnvironmentVariables(path), fileSpecification);
        }

        private static List<byte[]> HashBlocks(string path)
        {
            var hashes = new List<byte[]>();
            var buffer = new byte[BlockSize];
            using (MD5 md5 = MD5.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                int filled, read;
                do
                {
                    for (filled = 0; filled < BlockSize && (read = stream.Read(buffer, filled, BlockSize - filled)) > 0; filled += read) { }
                    if (filled > 0)
                    {
                        hashes.Add(md5.ComputeHash(buffer, 0, filled));
                    }
                } while (filled == BlockSize);
            }
            return hashes;
        }

        /// <summary>
        /// The blocks of the file that differ from the stamped hashes, as "offset:length,..."; empty when none does,
        /// and null when the file is gone or shorter, so that the whole file is backed up.
        /// </summary>
        private static string GetChangedRanges(string path, long stampedLength, byte[] stampedHashes)
        {
            if (!File.Exists(path) || new FileInfo(path).Length < stampedLength)
            {
                return null;
            }
            long length = new FileInfo(path).Length, start = -1;
            var ranges = new List<string>();
            List<byte[]> hashes = HashBlocks(path);
            for (int block = 0; block <= hashes.Count; block++)
            {
                bool changed = block < hashes.Count && (stampedHashes.Length < (block + 1) * HashSize
                                                        || !hashes[block].SequenceEqual(new ArraySegment<byte>(stampedHashes, block * HashSize, HashSize)));
                if (changed && start < 0)
                {
                    start = (long)block * BlockSize;
                }
                else if (!changed && start >= 0)
                {
                    ranges.Add(string.Format("{0}:{1}", start, Math.Min((long)block * BlockSize, length) - start));
                    start = -1;
                }
            }
            return string.Join(",", ranges);
        }

        private static void CheckCall(int result, string path)
        {
            if (result != 0)
            {
                throw new IOException(string.Format("Could not link or unlink '{0}' (error {1}).", path, Marshal.GetLastWin32Error()));
            }
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int symlink(string target, string linkPath);

        [DllImport("libc", SetLastError = true)]
        private static extern int unlink(string path);

        /// <summary>
        /// A writer's metadata: the writer element of the machine description. Disposing it releases nothing; it stays
        /// readable until FreeWriterMetadata.
        /// </summary>
        private sealed class WriterDocument : IVssExamineWriterMetadata
        {
            private readonly XElement writer;

            internal WriterDocument(XElement writer)
            {
                this.writer = writer;
                Components = writer.Elements("component").Select(c => (IVssWMComponent)new WMComponent(c)).ToList();
            }

            public Guid WriterId { get { return (Guid)writer.Attribute("id"); } }
            public Guid InstanceId { get { return (Guid)writer.Attribute("instanceId"); } }
            public IList<IVssWMComponent> Components { get; private set; }

            /// <summary>
            /// This returns the writer's element from the machine description, not the writer
            /// metadata document that a VSS writer reports.
            /// </summary>
            public string SaveAsXml()
            {
                return writer.ToString();
            }

            public void Dispose()
            {
                // Nothing to release.
            }
        }

        private sealed class WMComponent : IVssWMComponent
        {
            internal WMComponent(XElement component)
            {
                Type = (VssComponentType)Enum.Parse(typeof(VssComponentType), (string)component.Attribute("type"));
                LogicalPath = (string)component.Attribute("logicalPath") ?? string.Empty;
                ComponentName = (string)component.Attribute("name");
                Caption = (string)component.Attribute("caption") ?? string.Empty;
                Files = component.Elements("file").Select(f => new VssWMFileDescriptor
                {
                    Path = (string)f.Attribute("path"), FileSpecification = (string)f.Attribute("spec"), IsRecursive = (bool?)f.Attribute("recursive") ?? false
                }).ToList();
                Dependencies = component.Elements("dependency").Select(d => new VssWMDependency
                {
                    WriterId = (Guid)d.Attribute("writerId"), LogicalPath = (string)d.Attribute("logicalPath") ?? string.Empty, ComponentName = (string)d.Attribute("name")
                }).ToList();
            }

            public VssComponentType Type { get; private set; }
            public string LogicalPath { get; private set; }
            public string ComponentName { get; private set; }
            public string Caption { get; private set; }
            public IList<VssWMFileDescriptor> Files { get; private set; }
            public IList<VssWMDependency> Dependencies { get; private set; }

            public void Dispose()
            {
                // Part of its writer's document: nothing to release.
            }
        }

        private sealed class SelectedWriter : IVssWriterComponents
        {
            private readonly List<IVssComponent> components = new List<IVssComponent>();

            public Guid WriterId { get; set; }
            public Guid InstanceId { get; set; }
            public IList<IVssComponent> Components { get { return components; } }
        }

        private sealed class SelectedComponent : IVssComponent
        {
            private readonly List<VssPartialFileInfo> partialFiles = new List<VssPartialFileInfo>();

            public Guid WriterId { get; set; }
            public Guid InstanceId { get; set; }
            public IVssWMComponent Described { get; set; }
            public string LogicalPath { get { return Described.LogicalPath; } }
            public string ComponentName { get { return Described.ComponentName; } }
            public string BackupStamp { get; set; }
            public string PreviousBackupStamp { get; set; }
            public bool BackupSucceeded { get; set; }
            public IList<VssPartialFileInfo> PartialFiles { get { return partialFiles; } }
            /// <summary>The stamp file's entries for a Full backup's files, kept by BackupComplete.</summary>
            public List<XElement> FileStates { get; set; }

            /// <summary>Whether a stamp file entry is this component's.</summary>
            public bool Is(XElement stamp)
            {
                return (Guid)stamp.Attribute("writerId") == WriterId && (string)stamp.Attribute("logicalPath") == LogicalPath && (string)stamp.Attribute("name") == ComponentName;
            }

            public void Dispose()
            {
                // Part of the session's document: nothing to release.
            }
        }
    }
}
