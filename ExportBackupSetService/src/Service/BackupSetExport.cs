/*
 * Each member turns a set guid and root into a path inside the set with GetSetPath, deserializes
 * what it finds there through Read, whose binder checks assembly versions, and converts the result
 * with the UpgradeObjects factory and builder. These members keep no state of their own between
 * calls, so every call reads the files again. ShutdownService only sets the handle that Main waits
 * on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using ExportBackupSetService.Builders;
using Melretro.Pointbackup.Service.Backup.Partial;
using Melretro.Pointbackup.Service.Backup.Partial.InternalSPWrappers;
using Melretro.Pointbackup.Shared;
using UpgradeObjects.Internal;
using UpgradeObjects.Lightweight;
using UpgradeObjects.Service;

namespace ExportBackupSetService.Service
{
    /// <summary>
    /// Reads partial backup sets written by the earlier release (&lt;root&gt;/&lt;set guid&gt;/, laid out as
    /// PartialBackupSetLayout says) and returns their contents as UpgradeObjects types; the
    /// repository members are in RepositoryExport.cs. The remoting layer creates one instance per
    /// call; errors reach the tool as they are thrown.
    /// </summary>
    internal partial class BackupSetExport : ServiceBase, IBackupSetExport
    {
        #region IBackupSetExport Members

        public void EnableLogToDebugFile()
        {
            Logger.Instance.LogToDebugFile();
            Logger.Instance.Debug("Debug logging enabled.");
        }

        public void ShutdownService()
        {
            Logger.Instance.Debug("Shutting down.");
            // Setting the handle lets Main return 0 and the process end; this call does not wait
            // for that to happen.
            Program.ShutdownHandle.Set();
        }

        public UpgradePartialBackupSetMetadata GetBackupSetMetadata(Guid backupSetGuid, string backupSetRoot)
        {
            // The metadata file must hold a PartialBackupSetMetadata, or the cast throws
            // InvalidCastException; a set written by the current release fails earlier, in the
            // binder, with FileLoadException.
            var metadata = (PartialBackupSetMetadata)Read(GetSetPath(backupSetGuid, backupSetRoot, PartialBackupSetLayout.MetadataFileName));
            return new UpgradePartialBackupSetMetadata
                       {
                           // The status values of both releases are the same numbers.
                           OperationStatus = (RestoreModel.OperationStatusEnum)(int)metadata.OperationStatus,
                           OperationData = new UpgradePartialBackupOperationData
                                               {
                                                   StartTime = metadata.OperationData.StartTime,
                                                   EndTime = metadata.OperationData.EndTime,
                                                   Sites = metadata.OperationData.Sites
                                               }
                       };
        }

        public Dictionary<Guid, UpgradePBSerializedObject> GetLightweightObjects(Guid backupSetGuid, string backupSetRoot)
        {
            var objects = new Dictionary<Guid, UpgradePBSerializedObject>();
            // Each file in the Objects folder holds one object and is deserialized in full. An
            // empty folder gives an empty dictionary, and a missing folder makes
            // Directory.GetFiles throw DirectoryNotFoundException.
            foreach (string objectFile in Directory.GetFiles(GetSetPath(backupSetGuid, backupSetRoot, PartialBackupSetLayout.ObjectsFolderName)))
            {
                // Sites carry nothing the lightweight family keeps; their webs are stored on their own.
                var web = Read(objectFile) as InternalPBWeb;
                // All webs write into the same dictionary by id, so an object reached from several
                // web files is kept once, as the last web built it.
                if (web != null)
                    UpgradeLightweightObjectBuilder.AddWeb(objects, UpgradeInternalPBObjectFactory.BuildUpgradeInternalPBWeb(web));
            }
            return objects;
        }

        public UpgradeInternalPBObject GetUpgradeInternalObject(Guid backupSetGuid, string backupSetRoot, Guid objectId)
        {
            // Object files are named by the id's default hyphenated string; any stored object that
            // is not a site is cast to a web, and other types throw InvalidCastException.
            object stored = Read(Path.Combine(GetSetPath(backupSetGuid, backupSetRoot, PartialBackupSetLayout.ObjectsFolderName), objectId.ToString()));
            var site = stored as InternalPBSite;
            if (site != null)
                return UpgradeInternalPBObjectFactory.BuildUpgradeInternalPBSite(site);
            return UpgradeInternalPBObjectFactory.BuildUpgradeInternalPBWeb((InternalPBWeb)stored);
        }

        public byte[] ReadFileContent(Guid backupSetGuid, string backupSetRoot, int writeBlock, long position, int count)
        {
            // Data blocks are files named by their number, so writeBlock 3 reads <root>/<set
            // guid>/<data folder>/3.
            string blockFile = Path.Combine(GetSetPath(backupSetGuid, backupSetRoot, PartialBackupSetLayout.DataFolderName), writeBlock.ToString());
            using (var stream = File.OpenRead(blockFile))
            {
                stream.Position = position;
                var buffer = new byte[count];
                int read = 0, n;
                // Stream.Read may return fewer bytes than asked, so reading goes on until count
                // bytes are in or the file ends.
                while (read < count && (n = stream.Read(buffer, read, count - read)) > 0)
                    read += n;
                // For example, count 4096 with only 1000 bytes after position gives a 1000-byte
                // array, and a position past the end gives an empty one; the caller sees the end
                // of the block from the shorter length.
                if (read < count)
                    Array.Resize(ref buffer, read);
                return buffer;
            }
        }

        #endregion IBackupSetExport Members

        #region Private Methods

        private static string GetSetPath(Guid backupSetGuid, string backupSetRoot, string part)
        {
            return Path.Combine(Path.Combine(backupSetRoot, backupSetGuid.ToString()), part);
        }

        private static object Read(string path)
        {
            // The path is logged before the file is opened, so a failing open or deserialize still
            // leaves the path in the debug log.
            Logger.Instance.Debug(string.Format("Reading {0}", path));
            using (var stream = File.OpenRead(path))
            {
                return Read(stream);
            }
        }

        private static object Read(Stream stream)
        {
            // A new formatter is made for each read. A FileLoadException from the binder, raised
            // for another version of an assembly, is not caught here and reaches the caller
            // unchanged.
            return new BinaryFormatter { Binder = new Release11SerializationBinder() }.Deserialize(stream);
        }

        #endregion Private Methods
    }
}
