/*
 * Maps a lightweight upgrade object to the partial backup set object of the same kind by testing
 * its type in turn and passing its fields to the matching constructor. Lists are the only case
 * that recurses, to convert their root folder.
 */
using System;
using Melretro.Pointbackup.Shared.SPWrappers.BackupSet;
using UpgradeObjects.Lightweight;

namespace Melretro.Pointbackup.Shared.Partial
{
    /// <summary>
    /// Turns the lightweight objects that the upgrade helpers hand over into the objects a partial
    /// backup set holds.
    /// </summary>
    public static class BackupSetPBObjectHelper
    {
        /// <summary>
        /// Returns the BackupSetPBWeb, BackupSetPBList (with its root folder when known),
        /// BackupSetPBFolder, BackupSetPBFile or BackupSetPBListItem for the lightweight object.
        /// Any other type throws ArgumentException.
        /// </summary>
        public static PBSerializedObject BuildBackupSetPBSerializedObject(UpgradePBSerializedObject upgradeObject)
        {
            // Each branch uses as plus a null check, so a null argument passes every test and
            // reaches the throw at the end.
            var web = upgradeObject as UpgradePBWeb;
            if (web != null)
                return new BackupSetPBWeb(web.Id, web.Title, web.ServerRelativeUrl, web.IsRootWeb, web.ParentWeb);

            var list = upgradeObject as UpgradePBList;
            if (list != null)
            {
                // The root folder goes through this same method and is cast to BackupSetPBFolder,
                // so any other kind of object returned makes the cast fail; a null root folder
                // stays null.
                return new BackupSetPBList(list.Id, list.Title, list.Description, list.RootFolderServerRelativeUrl, list.Hidden,
                                           list.ParentWeb, list.ListTemplateType, list.HasUniqueRoleAssignments)
                           {
                               RootFolder = list.RootFolder == null ? null : (BackupSetPBFolder)BuildBackupSetPBSerializedObject(list.RootFolder)
                           };
            }

            // Folder ids are copied as given; BackupSetPBFolder holds empty list and library ids
            // for a folder outside a list.
            var folder = upgradeObject as UpgradePBFolder;
            if (folder != null)
                return new BackupSetPBFolder(folder.Id, folder.ParentWeb, folder.ParentList, folder.ParentFolder,
                                             folder.ContainingDocumentLibrary, folder.Name, folder.WebRelativeUrl);

            var file = upgradeObject as UpgradePBFile;
            if (file != null)
                return new BackupSetPBFile(file.Id, file.ParentFolder, file.Name, file.ListItemUniqueId, file.HasUniqueRoleAssignments, file.Length);

            var item = upgradeObject as UpgradePBListItem;
            if (item != null)
                return new BackupSetPBListItem(item.Id, item.OrdinalId, item.Name, item.DisplayName, item.WebRelativeUrl, item.ParentList,
                                               item.HasUniqueRoleAssignments);

            // The message names the runtime type of the object, or null when none was given.
            throw new ArgumentException(string.Format("No backup set object is built from {0}.",
                                                      upgradeObject == null ? "null" : upgradeObject.GetType().FullName), "upgradeObject");
        }
    }
}
