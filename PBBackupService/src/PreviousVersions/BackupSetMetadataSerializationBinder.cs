using System;
using System.Runtime.Serialization;

namespace Melretro.Pointbackup.Service.Backup.VSS.PreviousVersions
{
    /// <summary>
    /// Reads a release 3.0 metadata file: 3.0 kept its metadata class in the VSS namespace, a type
    /// that no longer exists, and this binder maps it onto VssBackupSetMetadata30. Every other type
    /// is bound as usual.
    /// </summary>
    public class BackupSetMetadataSerializationBinder : SerializationBinder
    {
        /// <summary>
        /// The type name of the metadata in a 3.0 file.
        /// </summary>
        public const string MetadataTypeName30 = "Melretro.Pointbackup.Service.Backup.VSS.VssBackupSetMetadata";

        public override Type BindToType(string assemblyName, string typeName)
        {
            return typeName == MetadataTypeName30 ? typeof(VssBackupSetMetadata30) : null;
        }
    }
}
