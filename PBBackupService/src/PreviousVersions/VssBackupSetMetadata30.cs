/*
 * A serializable copy of a backup set's metadata as a 3.0 file holds it, and a way to turn it into
 * the current VssBackupSetMetadata. Convert passes the stored settings to the current constructor
 * and copies the outcome fields into the new object. It then appends the stored components and
 * document filenames to the new object's lists.
 */
using System;
using System.Collections.Generic;
using Melretro.IO.Compression;
using Melretro.Pointbackup.Service.Backup.VSS.Backup;
using Melretro.Pointbackup.Shared;
using Melretro.Pointbackup.Shared.VSS;

namespace Melretro.Pointbackup.Service.Backup.VSS.PreviousVersions
{
    /// <summary>
    /// The backup set metadata as release 3.0 stored it: the operation's settings and outcome, the
    /// components and the VSS documents. It had no restore eligibility, farm configuration flag,
    /// request details or LSNs. BackupSetMetadataSerializationBinder reads a 3.0 file into it.
    /// </summary>
    [Serializable]
    public class VssBackupSetMetadata30
    {
        #region Properties

        /// <summary>
        /// Keep these property names and types as they are, because the serialized 3.0 data is
        /// matched to them by name.
        /// </summary>
        public Version BackupSetAssemblyVersion { get; set; }
        public Guid BackupSetGuid { get; set; }
        public Guid RequestExecutionGuid { get; set; }
        public Guid OperationGuid { get; set; }
        public string BackupSetName { get; set; }
        public string BackupSetDescription { get; set; }
        public CompressionLevel CompressionLevel { get; set; }
        public EncryptionType EncryptionType { get; set; }
        public VssBackupType BackupType { get; set; }
        public int BytesPerSector { get; set; }
        public int FileCopierBufferSize { get; set; }
        public bool IsDependentOperation { get; set; }
        public string BackupServerName { get; set; }
        /// <summary>
        /// This list can be null after a file is read; Convert then treats it as empty.
        /// </summary>
        public List<VssComponent> VssComponents { get; set; }
        public string BackupComponentsDocumentFilename { get; set; }
        public List<string> WriterMetadataDocumentFilenames { get; set; }
        public OperationStatusCode OperationStatusCode { get; set; }
        public string ResultText { get; set; }
        public long TotalCompressedBytes { get; set; }
        public long TotalUncompressedBytes { get; set; }
        public DateTime OperationStartDate { get; set; }
        public DateTime OperationEndDate { get; set; }
        /// <summary>
        /// Copied unchanged, so a converted differential still names the full set it was taken
        /// against.
        /// </summary>
        public Guid LastFullBackupSetGuid { get; set; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// The same metadata in the current form.
        /// </summary>
        public VssBackupSetMetadata Convert()
        {
            // The constructor arguments follow this object's properties in order, up to
            // IsDependentOperation. The last three are fixed (false, null, the default
            // RequestSource) because a 3.0 file has nothing to fill them.
            var result = new VssBackupSetMetadata(BackupSetAssemblyVersion, BackupSetGuid, RequestExecutionGuid, OperationGuid,
                                                  BackupSetName, BackupSetDescription, CompressionLevel, EncryptionType, BackupType,
                                                  BytesPerSector, FileCopierBufferSize, IsDependentOperation, false, null, default(RequestSource))
                {
                    BackupServerName = BackupServerName,
                    BackupComponentsDocumentFilename = BackupComponentsDocumentFilename,
                    OperationStatusCode = OperationStatusCode,
                    ResultText = ResultText,
                    TotalCompressedBytes = TotalCompressedBytes,
                    TotalUncompressedBytes = TotalUncompressedBytes,
                    OperationStartDate = OperationStartDate,
                    OperationEndDate = OperationEndDate,
                    LastFullBackupSetGuid = LastFullBackupSetGuid
                };
            (VssComponents ?? new List<VssComponent>()).ForEach(result.VssComponents.Add);
            (WriterMetadataDocumentFilenames ?? new List<string>()).ForEach(result.WriterMetadataDocumentFilenames.Add);
            // By this point each stored component and filename has been appended in its stored
            // order to the new object's lists; a null list added nothing.
            return result;
        }

        #endregion Methods
    }
}
