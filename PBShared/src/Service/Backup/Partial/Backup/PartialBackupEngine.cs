using System;
using System.Collections.Generic;
using System.IO;
using Melretro.Pointbackup.Shared;
using Melretro.Pointbackup.Shared.Helpers;
using Melretro.Pointbackup.Shared.Partial;
using UpgradeObjects.Internal;
using UpgradeObjects.Lightweight;
using UpgradeObjects.Service;

namespace Melretro.Pointbackup.Service.Backup.Partial.Backup
{
    /// <summary>
    /// Writes a partial backup set in the current format from a set of the earlier release, which
    /// the upgrade helper reads: &lt;targetRoot&gt;/&lt;set guid&gt;/Objects/&lt;object guid&gt; holds each selected
    /// web, list, folder, file and list item as its BackupSet object, Content/&lt;file guid&gt; each
    /// selected file's content, and the metadata file the set's metadata. Any failure is thrown
    /// and leaves the output as far as it got; the caller removes it.
    /// </summary>
    public class PartialBackupEngine
    {
        #region Constants

        public const string ObjectsFolderName = "Objects";
        public const string ContentFolderName = "Content";

        /// <summary>
        /// File contents are fetched from the helper in pieces of this size.
        /// </summary>
        private const int ContentChunkSize = 1024 * 1024;

        #endregion Constants

        #region Fields

        private readonly Guid _BackupSetGuid;
        private readonly string _SourceRoot;
        private readonly string _TargetRoot;
        private readonly Dictionary<Guid, UpgradePBSerializedObject> _LightweightObjects;
        private readonly UpgradePartialBackupOperationData _OperationData;
        private readonly IBackupSetExport _ExportService;
        private readonly HashSet<Guid> _WrittenObjects = new HashSet<Guid>();
        private string _ObjectsDirectory;
        private string _ContentDirectory;

        #endregion Fields

        /// <summary>
        /// sourceRoot is the root the helper reads the earlier release's set from, targetRoot the
        /// root the new set is written to (both hold the set as a &lt;set guid&gt; folder).
        /// </summary>
        public PartialBackupEngine(Guid backupSetGuid, string sourceRoot, string targetRoot,
                                   Dictionary<Guid, UpgradePBSerializedObject> lightweightObjects,
                                   UpgradePartialBackupOperationData operationData, IBackupSetExport exportService)
        {
            _BackupSetGuid = backupSetGuid;
            _SourceRoot = sourceRoot;
            _TargetRoot = targetRoot;
            _LightweightObjects = lightweightObjects;
            _OperationData = operationData;
            _ExportService = exportService;
        }

        #region Methods

        /// <summary>
        /// Walks every site of the operation, from its root web down through the subwebs, and
        /// writes the objects marked selected, then the metadata.
        /// </summary>
        public void BackupSelectedObjects()
        {
            string backupSetDirectory = Path.Combine(_TargetRoot, _BackupSetGuid.ToString());
            _ObjectsDirectory = Path.Combine(backupSetDirectory, ObjectsFolderName);
            _ContentDirectory = Path.Combine(backupSetDirectory, ContentFolderName);
            Directory.CreateDirectory(_ObjectsDirectory);
            Directory.CreateDirectory(_ContentDirectory);

            foreach (Guid siteId in _OperationData.Sites)
            {
                var site = (UpgradeInternalPBSite)_ExportService.GetUpgradeInternalObject(_BackupSetGuid, _SourceRoot, siteId);
                BackupWeb(site.RootWeb);
            }

            var metadata = new PartialBackupSetMetadata(_BackupSetGuid, _OperationData.StartTime, _OperationData.EndTime, _OperationData.Sites);
            File.WriteAllBytes(Path.Combine(backupSetDirectory, PartialBackupSetMetadata.FileName), SharedHelper.Convert(metadata));
        }

        private void BackupWeb(Guid webId)
        {
            var web = (UpgradeInternalPBWeb)_ExportService.GetUpgradeInternalObject(_BackupSetGuid, _SourceRoot, webId);
            if (web.Selected)
                WriteObject(web.Id);

            foreach (var list in web.Lists)
            {
                if (list.Selected)
                    WriteObject(list.Id);
                foreach (var item in list.Items)
                    if (item.Selected)
                        WriteObject(item.Id);
                foreach (var folderItem in list.Folders)
                    if (folderItem.Selected)
                        WriteObject(folderItem.Id);
            }

            BackupFolder(web.RootFolder);
            foreach (var folder in web.AllFolders)
                BackupFolder(folder);
            foreach (var file in web.AllFiles)
                BackupFile(file);

            if (web.Webs != null)
                foreach (Guid childWebId in web.Webs)
                    BackupWeb(childWebId);
        }

        private void BackupFolder(UpgradeInternalPBFolder folder)
        {
            if (folder.Selected)
                WriteObject(folder.Id);
            foreach (var file in folder.Files)
                BackupFile(file);
            foreach (var subFolder in folder.SubFolders)
                BackupFolder(subFolder);
        }

        private void BackupFile(UpgradeInternalPBFile file)
        {
            if (file.Selected && WriteObject(file.Id))
                WriteContent(file);
        }

        /// <summary>
        /// Writes the object's BackupSet object, once; false when it was written before.
        /// </summary>
        private bool WriteObject(Guid id)
        {
            if (!_WrittenObjects.Add(id))
                return false;

            UpgradePBSerializedObject lightweightObject;
            if (!_LightweightObjects.TryGetValue(id, out lightweightObject))
                throw new InvalidDataException(string.Format("Object {0} of backup set {1} has no lightweight copy.", id, _BackupSetGuid));

            Logger.Instance.Debug(string.Format("Writing {0} {1}", lightweightObject.GetType().Name, id));
            File.WriteAllBytes(Path.Combine(_ObjectsDirectory, id.ToString()),
                               SharedHelper.Convert(BackupSetPBObjectHelper.BuildBackupSetPBSerializedObject(lightweightObject)));
            return true;
        }

        /// <summary>
        /// Copies the file's current content from the helper; a content shorter than the file's
        /// length throws.
        /// </summary>
        private void WriteContent(UpgradeInternalPBFile file)
        {
            using (var output = File.Create(Path.Combine(_ContentDirectory, file.Id.ToString())))
            {
                long copied = 0;
                while (copied < file.Length)
                {
                    int count = (int)Math.Min(ContentChunkSize, file.Length - copied);
                    byte[] chunk = _ExportService.ReadFileContent(_BackupSetGuid, _SourceRoot, file.WriteBlock, file.WriteBlockPosition + copied, count);
                    if (chunk.Length < count)
                        throw new EndOfStreamException(string.Format("The content of file {0} ends after {1} of {2} bytes.",
                                                                     file.Id, copied + chunk.Length, file.Length));
                    output.Write(chunk, 0, chunk.Length);
                    copied += chunk.Length;
                }
            }
        }

        #endregion Methods
    }
}
