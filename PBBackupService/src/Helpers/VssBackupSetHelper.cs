/*
 * Finds, reads and imports VSS backup set metadata kept in backup storage, and supplies related
 * paths and farm configuration files. GetVssBackupSets hands each request to GetVssBackupSet. Each
 * request opens its own storage session and merges the components from every metadata file found
 * in that set; a failure there is logged and the set is dropped. The GetVssBackupSetMetadata
 * overloads work out a metadata file name from the server name and backup type, then all go
 * through ReadBackupSetMetadata. That method returns null on any failure, so each caller decides
 * whether the failure is fatal. ImportBackupSet reads a directory's metadata and rebuilds an
 * operation configuration from it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Serialization.Formatters.Binary;
using Melretro.IO;
using Melretro.Pointbackup.Service.Backup.VSS.Backup;
using Melretro.Pointbackup.Service.Backup.VSS.PreviousVersions;
using Melretro.Pointbackup.Shared;
using Melretro.Pointbackup.Shared.Helpers;
using Melretro.Pointbackup.Shared.Service.Backup.VSS;
using Melretro.Pointbackup.Shared.VSS;
using System.Linq;
using System.IO;

namespace Melretro.Pointbackup.Service.Backup.VSS.Helpers
{
    /// <summary>
    /// Holds no state of its own. Methods that take StorageOptions open and dispose their own
    /// storage session; methods that take a StorageSession leave its lifetime to the caller.
    /// </summary>
    internal static class VssBackupSetHelper
    {
        /// <summary>
        /// Requests whose set can't be opened, read or has no components yield null and are left
        /// out, so the returned list can be shorter than the request list. The initial capacity is
        /// only a size hint.
        /// </summary>
        internal static VssBackupSetList GetVssBackupSets(IList<VssBackupSetRequest> backupSetRequests)
        {
            var result = new VssBackupSetList(backupSetRequests.Count);
            ConcurrencyHelper.ProcessData<VssBackupSetRequest>(backupSetRequests,
                request =>
                {
                    var backupSet = GetVssBackupSet(request);
                    if (backupSet == null)
                    {
                        return;
                    }

                    // The list is shared by all callbacks, so adds are serialized here in case
                    // ProcessData runs them concurrently.
                    lock (result)
                    {
                        result.Add(backupSet);
                    }
                }, false);
            return result;
        }

        /// <summary>
        /// Builds one set by merging the components of each metadata file present, in the order
        /// old, full, diff. The first readable file supplies the set's GUID, version, type and
        /// eligibility flags; later files only add components. Any exception, including a GUID
        /// mismatch, is logged and turns into null. A set with no components also yields null.
        /// </summary>
        private static VssBackupSet GetVssBackupSet(VssBackupSetRequest backupSetRequest)
        {
            try
            {
                using (var storageSession = StorageSessionFactory.InitializeStorageSession(backupSetRequest.StorageOptions, false))
                {
                    // A set whose directory can't be opened is skipped silently, without the error
                    // log written by the outer catch.
                    try
                    {
                        SharedHelper.OpenBackupSetDirectory(storageSession, backupSetRequest);
                    }
                    catch
                    {
                        return null;
                    }

                    VssBackupSet backupSet = null;
                    // Stays true until a file actually reads. If the old-format file is
                    // unreadable, the full-pass file becomes the one that constructs the set.
                    var firstMetadataFile = true;
                    foreach (var metadataFilename in GetMetadataFileNames(backupSetRequest, storageSession))
                    {
                        var backupSetMetadata = ReadBackupSetMetadata(storageSession, backupSetRequest, metadataFilename);
                        if (backupSetMetadata != null)
                        {
                            // Every metadata file in the directory must belong to the requested
                            // set. A mismatch aborts the whole set through the outer catch rather
                            // than skipping only that file.
                            if (backupSetRequest.BackupSetGuid != backupSetMetadata.BackupSetGuid)
                            {
                                throw new PBException("GUIDs do not match in request and backup set metadata!");
                            }

                            if (firstMetadataFile)
                            {
                                backupSet = new VssBackupSet(
                                    backupSetMetadata.BackupSetGuid,
                                    backupSetRequest.StorageOptions,
                                    backupSetRequest.BackupSetRoot,
                                    backupSetRequest.BackupSetDirectoryName,
                                    backupSetMetadata.BackupSetAssemblyVersion,
                                    backupSetMetadata.BackupType,
                                    backupSetMetadata.FullFarmRestoreEligible,
                                    backupSetMetadata.SearchRestoreEligible);

                                firstMetadataFile = false;
                            }

                            foreach (var component in backupSetMetadata.GetVssComponentsForWriter(SharedConstants.WriterIdSPVSSWriter))
                            {
                                // Components are loaded unselected, so a later restore selection
                                // starts empty. They are gathered per writer in a fixed order:
                                // SharePoint, SQL, registry, IIS config, IIS metabase, then
                                // components not tied to a writer.
                                component.Selected = false;
                                backupSet.VssComponents.Add(component);
                            }

                            foreach (var component in backupSetMetadata.GetVssComponentsForWriter(SharedConstants.WriterIdSQLWriter))
                            {
                                component.Selected = false;
                                backupSet.VssComponents.Add(component);
                            }

                            foreach (var component in backupSetMetadata.GetVssComponentsForWriter(SharedConstants.WriterIdRegistryWriter))
                            {
                                component.Selected = false;
                                backupSet.VssComponents.Add(component);
                            }

                            foreach (var component in backupSetMetadata.GetVssComponentsForWriter(SharedConstants.WriterIdIISConfigWriter))
                            {
                                component.Selected = false;
                                backupSet.VssComponents.Add(component);
                            }

                            foreach (var component in backupSetMetadata.GetVssComponentsForWriter(SharedConstants.WriterIdIISMetabaseWriter))
                            {
                                component.Selected = false;
                                backupSet.VssComponents.Add(component);
                            }

                            foreach (var component in backupSetMetadata.GetNonWriterVssComponents())
                            {
                                component.Selected = false;
                                backupSet.VssComponents.Add(component);
                            }
                        }
                    }

                    if (backupSet != null && backupSet.VssComponents.Count > 0)
                    {
                        return backupSet;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(
                    string.Format("A problem occurred at time getting the operation {0}.", backupSetRequest.BackupSetDirectoryName), ex);
            }

            return null;
        }

        /// <summary>
        /// Returns bare file names, not full paths, because ReadBackupSetMetadata resolves them
        /// against the request's backup set directory. For example, if only the full and diff files
        /// exist, the result is [full name, diff name], full first. GetVssBackupSet's merge relies
        /// on that order.
        /// </summary>
        private static List<string> GetMetadataFileNames(VssBackupSetRequest backupSetRequest, StorageSession storageSession)
        {
            List<string> result = new List<string>();
            string fileNameMetadataFull = string.Format(VssBackupConstants.VssMetadataFilenameFormatFull, VssBackupConstants.VssMetadataFilenameSuffixFull);
            string fileNameMetadataDiff = string.Format(VssBackupConstants.VssMetadataFilenameFormatFull, VssBackupConstants.VssMetadataFilenameSuffixDiff);
            string backupSetFileMetadataOld = Path.Combine(backupSetRequest.BackupSetDirectory, VssBackupConstants.VssMetadataFilenameFormatOld);
            string backupSetFileMetadataFull = Path.Combine(backupSetRequest.BackupSetDirectory, fileNameMetadataFull);
            string backupSetFileMetadataDiff = Path.Combine(backupSetRequest.BackupSetDirectory, fileNameMetadataDiff);

            if (storageSession.FileExists(backupSetFileMetadataOld))
            {
                result.Add(VssBackupConstants.VssMetadataFilenameFormatOld);
            }

            if (storageSession.FileExists(backupSetFileMetadataFull))
            {
                result.Add(fileNameMetadataFull);
            }

            if (storageSession.FileExists(backupSetFileMetadataDiff))
            {
                result.Add(fileNameMetadataDiff);
            }

            Logger.Instance.Verbose(string.Format("Metadata file recovered count {0}", result.Count));
            return result;
        }

        /// <summary>
        /// Tries SharedHelper.Convert first. If that throws, it rewinds the stream and, only on
        /// local storage, reads the older VssBackupSetMetadata30 form with BinaryFormatter and
        /// converts it. Any failure, including the rethrow for non-local storage, is logged at
        /// debug level and returns null. With a null backupSetInfo, fileName is used as a full
        /// path, as ImportBackupSet does.
        /// </summary>
        private static VssBackupSetMetadata ReadBackupSetMetadata(StorageSession storageSession, IBackupSetInfo backupSetInfo, string fileName)
        {
            try
            {
                using (
                    var readStream = backupSetInfo != null
                        ? storageSession.ConstructReadStream(backupSetInfo, fileName)
                        : storageSession.ConstructReadStream(fileName))
                {
                    VssBackupSetMetadata result;
                    try
                    {
                        result = SharedHelper.Convert<VssBackupSetMetadata>(readStream);
                    }
                    catch
                    {
                        // The failed Convert attempt may have consumed part of the stream, so the
                        // second reader has to start from byte zero.
                        readStream.Position = 0;
                        if (storageSession.StorageType == StorageDevice.Local)
                        {
                            // The custom binder decides which types the legacy stream may bind to
                            // during deserialization.
                            result =
                                (new BinaryFormatter
                                 {
                                     Binder = new BackupSetMetadataSerializationBinder()
                                 }.Deserialize(readStream) as VssBackupSetMetadata30).Convert();
                        }
                        else
                        {
                            throw;
                        }
                    }

                    return result;
                }
            }
            catch (Exception ex)
            {
                // Rebuilds the same path the stream was opened from, so the log shows where the
                // read was attempted.
                string fullPath = backupSetInfo != null ? Path.Combine(backupSetInfo.BackupSetDirectory, fileName) : fileName;
                Logger.Instance.Debug(string.Format("Could not open backup set metadata file {0} because of: {1}", fullPath, ex.Message), ex);
                return null;
            }
        }

        /// <summary>
        /// First tries the old-format name. It is bare for local operations and prefixed with the
        /// server name for remote ones. If that file is missing, it falls back to the newer format
        /// name, picked by backup type. The fallback name is not checked for existence; an
        /// unreadable file or a GUID mismatch throws PBException instead of returning null.
        /// </summary>
        internal static VssBackupSetMetadata GetVssBackupSetMetadata(StorageSession storageSession, string serverName, IBackupSetInfo backupSetInfo, Guid backupSetGuid, bool isRemoteOperation, VssBackupType backupType)
        {
            var directoryToSearch = backupSetInfo.BackupSetDirectory;
            string fileName;
            if (!isRemoteOperation)
            {
                fileName = VssBackupConstants.VssMetadataFilenameFormatOld;
            }
            else
            {
                // An empty server name falls back to the upper-cased local machine name. For
                // example, on machine srv1 the remote name becomes "SRV1." followed by the
                // old-format name.
                var currentServerName = !string.IsNullOrEmpty(serverName) ? serverName : System.Environment.MachineName.ToUpper();
                fileName = string.Format("{0}.{1}", currentServerName, VssBackupConstants.VssMetadataFilenameFormatOld);
            }

            var fullPath = Path.Combine(directoryToSearch, fileName);
            if (!storageSession.FileExists(fullPath))
            {
                string backupTypeText;
                switch (backupType)
                {
                    // Only full backups and entire-farm differentials map to the full-pass suffix.
                    // Every other backup type, including any value added later, maps to the diff
                    // suffix.
                    case VssBackupType.VssFullBackup:
                    case VssBackupType.VssDifferentialEntireFarm:
                         backupTypeText = VssBackupConstants.VssMetadataFilenameSuffixFull;
                        break;

                    default:
                         backupTypeText = VssBackupConstants.VssMetadataFilenameSuffixDiff;
                        break;
                }

                if (!isRemoteOperation)
                {
                    fileName = string.Format(VssBackupConstants.VssMetadataFilenameFormatFull, backupTypeText);
                }
                else
                {
                    var currentServerName = !string.IsNullOrEmpty(serverName) ? serverName : System.Environment.MachineName.ToUpper();
                    var fileNameFormat = string.Format(VssBackupConstants.VssMetadataFilenameFormatFull, backupTypeText);
                    fileName = string.Format("{0}.{1}", currentServerName, fileNameFormat);
                }
            }

            var backupSetMetadata = ReadBackupSetMetadata(storageSession, backupSetInfo, fileName);
            if (backupSetMetadata == null)
            {
                throw new PBException(string.Format("Could not read backup set metadata from file {0}", fileName));
            }

            if (backupSetGuid != backupSetMetadata.BackupSetGuid)
            {
                throw new PBException("GUIDs do not match in request and backup set metadata!");
            }

            return backupSetMetadata;
        }

        /// <summary>
        /// Opens a short-lived session that is disposed once the metadata has been read. Only the
        /// metadata object outlives it.
        /// </summary>
        internal static VssBackupSetMetadata GetVssBackupSetMetadata(StorageOptions storageOptions, string serverName, IBackupSetInfo backupSetInfo)
        {
            using (var storageSession = StorageSessionFactory.InitializeStorageSession(storageOptions, false))
            {
                return GetVssBackupSetMetadata(storageSession, serverName, backupSetInfo, VssBackupType.Full);
            }
        }
        /// <summary>
        /// Unlike the six-argument overload, it never falls back to the machine name. An empty
        /// serverName gives the unprefixed file name, and the old-format file is never tried.
        /// </summary>
        internal static VssBackupSetMetadata GetVssBackupSetMetadata(StorageSession storageSession, string serverName, IBackupSetInfo backupSetInfo, VssBackupType backupType)
        {
            string backupTypeText;
            switch (backupType)
            {
                case VssBackupType.VssFullBackup:
                case VssBackupType.VssDifferentialEntireFarm:
                    backupTypeText = VssBackupConstants.VssMetadataFilenameSuffixFull;
                    break;

                default:
                    backupTypeText = VssBackupConstants.VssMetadataFilenameSuffixDiff;
                    break;
            }

            // For example, a server named SRV1 gives "SRV1." followed by the formatted full or
            // diff name.
            var fileNameFormat = string.Format(VssBackupConstants.VssMetadataFilenameFormatFull, backupTypeText);
            string fileName;
            if (!string.IsNullOrEmpty(serverName))
            {
                fileName = string.Format("{0}.{1}", serverName, fileNameFormat);
            }
            else
            {
                fileName = fileNameFormat;
            }
 
            return GetVssBackupSetMetadata(storageSession, backupSetInfo, fileName);
        }

        /// <summary>
        /// Same as the session overload below, but with a session opened and disposed around the
        /// single read.
        /// </summary>
        internal static VssBackupSetMetadata GetVssBackupSetMetadata(StorageOptions storageOptions, IBackupSetInfo backupSetInfo, string backupSetMetadataFilename)
        {
            using (var storageSession = StorageSessionFactory.InitializeStorageSession(storageOptions, false))
            {
                return GetVssBackupSetMetadata(storageSession, backupSetInfo, backupSetMetadataFilename);
            }
        }
        /// <summary>
        /// Turns ReadBackupSetMetadata's null into a PBException naming the file, so callers always
        /// get metadata or an exception.
        /// </summary>
        internal static VssBackupSetMetadata GetVssBackupSetMetadata(StorageSession storageSession, IBackupSetInfo backupSetInfo, string backupSetMetadataFilename)
        {

            var backupSetMetadata = ReadBackupSetMetadata(storageSession, backupSetInfo, backupSetMetadataFilename);
            if (backupSetMetadata == null)
            {
                throw new PBException(string.Format("Could not read backup set metadata from file {0}", backupSetMetadataFilename));
            }

            return backupSetMetadata;
        }

        /// <summary>
        /// Searches the writer's service-application components first, then its plain writer
        /// components. It returns the first whose Name equals the dependency's name, using
        /// case-sensitive ordinal string equality. It throws only when the writer has no components
        /// at all; if components exist but none matches, it returns null.
        /// </summary>
        internal static VssWriterComponent FindDependentComponent(
            VssBackupSetMetadata backupSetMetadata, VssWriterComponentDependency vssComponentDependency)
        {
            IList<VssWriterComponent> results = backupSetMetadata.GetVssComponentsForWriter(vssComponentDependency.WriterId);
            List<VssWriterComponent> serviceAppComponents = backupSetMetadata.GetVssComponentsForWriterFromServiceApp(vssComponentDependency.WriterId);
            serviceAppComponents.AddRange(results);
            if (serviceAppComponents.Count > 0)
            {
                return serviceAppComponents.FirstOrDefault(testComponent => testComponent.Name.Equals(vssComponentDependency.Name));

            }

            throw new PBException(string.Format("Could not find components for writer {0} in backup set!", vssComponentDependency.WriterId));
        }

        /// <summary>
        /// Checks for metadata files in priority order: old format, then diff pass, then full pass
        /// alone. It then rebuilds an operation config under a fresh GUID and passes it to the
        /// protection provider together with the set's assembly version. Missing or unreadable
        /// metadata, and any read or directory error, surface as PBException naming the skipped
        /// directory.
        /// </summary>
        internal static void ImportBackupSet(StorageOptions storageOptions, string backupSetRoot, string subDirectory, string managementServiceName)
        {
            using (var storageSession = StorageSessionFactory.InitializeStorageSession(storageOptions, false))
            {
                VssBackupSetMetadata backupSetMetadata = null;

                var backupSetPath = System.IO.Path.Combine(backupSetRoot, subDirectory);

                try
                {
                    // The file list itself is discarded. The call makes an unreachable or
                    // unreadable directory fail here, inside the try, so it is reported as a
                    // skipped directory.
                    Melretro.IO.Helpers.GetFilesInDirectory(storageSession, backupSetPath);
                    if (storageSession.FileExists(System.IO.Path.Combine(backupSetPath, VssBackupConstants.VssMetadataFilenameFormatOld)))
                    {
                        // A null backupSetInfo makes ReadBackupSetMetadata treat the argument as a
                        // full path, so full paths are built here rather than bare names.
                        backupSetMetadata = ReadBackupSetMetadata(
                            storageSession,
                            null,
                            System.IO.Path.Combine(backupSetPath, VssBackupConstants.VssMetadataFilenameFormatOld));
                    }
                    else if (storageSession.FileExists(System.IO.Path.Combine(backupSetPath, String.Format(VssBackupConstants.VssMetadataFilenameFormatFull, VssBackupConstants.VssMetadataFilenameSuffixDiff))))
                    {
                        backupSetMetadata = ReadBackupSetMetadata(
                                storageSession,
                            null,
                            System.IO.Path.Combine(backupSetPath, String.Format(VssBackupConstants.VssMetadataFilenameFormatFull, VssBackupConstants.VssMetadataFilenameSuffixDiff)));

                        // A set of two passes: the components of the Full pass join those of the Diff pass.
                        var fullPassMetadataFile = System.IO.Path.Combine(backupSetPath, String.Format(VssBackupConstants.VssMetadataFilenameFormatFull, VssBackupConstants.VssMetadataFilenameSuffixFull));
                        // If the diff file couldn't be read, backupSetMetadata stays null and
                        // import fails below with "Metadata file not found". The full-pass file
                        // alone is not used as a substitute in that case.
                        if (backupSetMetadata != null && storageSession.FileExists(fullPassMetadataFile))
                        {
                            foreach (var component in ReadBackupSetMetadata(storageSession, null, fullPassMetadataFile).VssComponents)
                            {
                                backupSetMetadata.VssComponents.Add(component);
                            }
                        }
                    }
                    else if (storageSession.FileExists(System.IO.Path.Combine(backupSetPath, String.Format(VssBackupConstants.VssMetadataFilenameFormatFull, VssBackupConstants.VssMetadataFilenameSuffixFull))))
                        {
                            backupSetMetadata = ReadBackupSetMetadata(
                            storageSession,
                            null,
                            System.IO.Path.Combine(backupSetPath, String.Format(VssBackupConstants.VssMetadataFilenameFormatFull, VssBackupConstants.VssMetadataFilenameSuffixFull)));
                        }
                }
                catch (Exception ex)
                {
                    // Wraps any read or directory error, keeping the original as the inner
                    // exception and its message in the text.
                    throw new PBException(string.Format("Directory {0} skipped during import. A problem occurred reading the directory or reading the metadata file(s) because of: {1}", backupSetPath, ex.Message), ex);
                }

                if (backupSetMetadata != null)
                {
                    // The imported set gets a new operation GUID; its original operation identity
                    // is not reused.
                    var operationGuid =System.Guid.NewGuid();

                    if (backupSetMetadata != null)
                    {
                        var farmConfigPath = System.IO.Path.Combine(backupSetPath, SharedResources.FullFarmBackup_FarmConfigurationFolder);
                        // The flag is recorded from the presence of the farm configuration folder
                        // in the set's directory, checked before the operation config is recreated
                        // from the metadata.
                        backupSetMetadata.HasFullFarmConfig = storageSession.DirectoryExists(farmConfigPath);

                        var backupOperationConfig = backupSetMetadata.RecreateOperation(operationGuid, storageOptions, backupSetRoot, subDirectory);
                        // Set after RecreateOperation, so the returned config must be the object
                        // passed to the provider next.
                        backupOperationConfig.ManagementServiceName = managementServiceName;

                        VssSPProtectionProvider.Instance.OnOperationConfigImported(backupOperationConfig, backupSetMetadata.BackupSetAssemblyVersion);
                    }

                }
                else
                {
                    throw new PBException(string.Format("Directory {0} skipped during import.  Metadata file not found.", backupSetPath));
                }

            }
        }

        /// <summary>
        /// Returns file names only, without directory parts, from the fixed SPBFarmConfiguration
        /// subfolder of the set. They are suitable for passing back to GetFarmConfigFile as
        /// configFilename.
        /// </summary>
        internal static List<string> GetFarmConfigFileList(StorageOptions storageOptions, string backupSetPath)
        {
            var results = new List<string>();
            var backupSetFarmConfigurationFullPath = System.IO.Path.Combine(backupSetPath, "SPBFarmConfiguration");

            using (var storageSession = StorageSessionFactory.InitializeStorageSession(storageOptions, false))
            {
                foreach (var fileName in Melretro.IO.Helpers.GetFilesInDirectory(storageSession, backupSetFarmConfigurationFullPath))
                {
                    results.Add(System.IO.Path.GetFileName(fileName));
                }
            }

            return results;
        }

        /// <summary>
        /// Reads the whole file into memory. A file with the .pbfc extension, compared
        /// case-insensitively, is returned as stored. Any other file is GZip-compressed before it
        /// is returned.
        /// </summary>
        internal static byte[] GetFarmConfigFile(StorageOptions storageOptions, string backupSetPath, string configFilename)
        {
            var backupSetFarmConfigurationFileFullPath = System.IO.Path.Combine(System.IO.Path.Combine(backupSetPath, "SPBFarmConfiguration"), configFilename);
            var isCompressed = System.IO.Path.GetExtension(backupSetFarmConfigurationFileFullPath).Equals(".pbfc", System.StringComparison.InvariantCultureIgnoreCase);

            using (var storageSession = StorageSessionFactory.InitializeStorageSession(storageOptions, false))
            using (var readStream = storageSession.ConstructReadStream(backupSetFarmConfigurationFileFullPath))
            {
                // The buffer is sized from the stream length, so the stream must report a length
                // and the file must fit in a single byte array.
                var result = new byte[readStream.Length];

                var offset = 0;
                int count;
                // A single Read call can return fewer bytes than requested, so reading loops until
                // the buffer is full or Read returns 0. If the stream ends early, the tail of the
                // buffer stays zero.
                while (offset < result.Length && (count = readStream.Read(result, offset, result.Length - offset)) > 0)
                {
                    offset += count;
                }

                if (isCompressed)
                {
                    return result;
                }

                using (var outStream = new System.IO.MemoryStream())
                {
                    // The GZipStream must be disposed before ToArray, so that its final block and
                    // footer are written into outStream. That is why ToArray sits outside this
                    // inner using.
                    using (var compressedStream = new System.IO.Compression.GZipStream(outStream, System.IO.Compression.CompressionMode.Compress))
                    {
                        compressedStream.Write(result, 0, result.Length);
                        compressedStream.Flush();
                    }

                    return outStream.ToArray();
                }
            }
        }

        /// <summary>
        /// Sets written by version 3.1.5 or later keep each component under a per-server subfolder.
        /// For example, with directory D, server S and component C, 3.1.5 gives D\S\C and 3.1.4
        /// gives D\C. Older sets ignore serverName.
        /// </summary>
        internal static string ConstructBackupSetComponentRoot(System.Version backupSetAssemblyVersion, string backupSetDirectory, string serverName, string componentName)
        {
            var v3_1_5 = new Version(3, 1, 5);
            if (backupSetAssemblyVersion >= v3_1_5)
            {
                return System.IO.Path.Combine(System.IO.Path.Combine(backupSetDirectory, serverName),
                                              componentName);
            }

            return System.IO.Path.Combine(backupSetDirectory, componentName);
        }

        internal static string GetServiceApplicationTempFolder()
        {
            var serviceAppTempFolder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ApplicationServices");
            try
            {
                // Tries numbered suffixes from 0 upward until a folder doesn't exist. For example,
                // if ApplicationServices_0 and ApplicationServices_1 exist, it creates
                // ApplicationServices_2 under the temp path.
                var index = 0;
                string serviceAppFolderPath;
                do
                {
                    serviceAppFolderPath = string.Format("{0}_{1}", serviceAppTempFolder, index++);
                } while (Melretro.IO.File.Helpers.DirectoryExists(serviceAppFolderPath));
                serviceAppTempFolder = serviceAppFolderPath;
                Melretro.IO.File.Helpers.CreateDirectory(serviceAppTempFolder);
            }
            catch (Exception ex)
            {
                // Failures are only logged. The method still returns a path: the numbered one if
                // creation failed, or the unnumbered base if the existence check itself threw.
                Melretro.Pointbackup.Shared.Logger.Instance.Warn(string.Format("Unable to create temp folder '{0}'.", serviceAppTempFolder), ex);
            }
            return serviceAppTempFolder;
        }
    }
}
