using System;
using System.Collections.Generic;
using UpgradeObjects.Internal;
using UpgradeObjects.Lightweight;

namespace UpgradeObjects.Service
{
    /// <summary>
    /// Endpoint of the helper processes that read backup sets and repository rows written by the
    /// earlier release. Every value it returns holds only UpgradeObjects and framework types, so
    /// that the tool can load it beside the current release's assemblies.
    /// </summary>
    public interface IBackupSetExport : IServiceBase
    {
        /// <summary>
        /// From now on the helper also writes its debug log file.
        /// </summary>
        void EnableLogToDebugFile();

        /// <summary>
        /// Ends the helper process once the call has returned.
        /// </summary>
        void ShutdownService();

        /// <summary>
        /// Reads the metadata of the set &lt;backupSetRoot&gt;/&lt;backupSetGuid&gt;. A set whose
        /// metadata was written by the current release throws FileLoadException naming the
        /// assembly the helper cannot load.
        /// </summary>
        UpgradePartialBackupSetMetadata GetBackupSetMetadata(Guid backupSetGuid, string backupSetRoot);

        /// <summary>
        /// The lightweight copy of every web, list, folder, file and list item of the set, by id.
        /// </summary>
        Dictionary<Guid, UpgradePBSerializedObject> GetLightweightObjects(Guid backupSetGuid, string backupSetRoot);

        /// <summary>
        /// The full upgrade copy of a site or web stored in the set (an UpgradeInternalPBSite or
        /// UpgradeInternalPBWeb, with the web's lists, folders, files and items inline).
        /// </summary>
        UpgradeInternalPBObject GetUpgradeInternalObject(Guid backupSetGuid, string backupSetRoot, Guid objectId);

        /// <summary>
        /// Reads up to count bytes of file content stored in the set's data block writeBlock,
        /// from position on. Fewer bytes come back only at the end of the block.
        /// </summary>
        byte[] ReadFileContent(Guid backupSetGuid, string backupSetRoot, int writeBlock, long position, int count);

        /// <summary>
        /// Reads the data of a backup request or request execution row: the row's dictionary with
        /// the trees under "ObjectTrees" as UpgradePBWebApplication copies and every other key as
        /// it was. Data written by the current release throws FileLoadException, as
        /// GetBackupSetMetadata does.
        /// </summary>
        Dictionary<string, object> GetBackupRequestUpgradeObjectTree(byte[] requestData);

        /// <summary>
        /// Reads the data of a restore request or request execution row: the row's dictionary with
        /// the values under "ObjectTrees" (backup set objects), "SearchResults" and
        /// "TargetParentTree", where present, as their UpgradeObjects copies and every other key
        /// as it was.
        /// </summary>
        Dictionary<string, object> GetRestoreRequestUpgradeObjectTree(byte[] requestData);

        /// <summary>
        /// Reads the data of a backup operation row: its selection trees.
        /// </summary>
        List<UpgradePBWebApplication> GetBackupOperationUpgradeObjectTree(byte[] operationData);

        /// <summary>
        /// Reads the data of a restore operation row: the backup set objects it restores.
        /// </summary>
        List<UpgradePBSerializedObject> GetRestoreOperationUpgradeObjectTree(byte[] operationData);
    }
}
