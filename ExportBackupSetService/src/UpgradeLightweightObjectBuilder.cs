/*
 * AddWeb fills a dictionary owned by the caller, keyed by object id, with lightweight web, list
 * item, folder, file and list records, in a fixed order. List items come first and also go into a
 * local lookup, so that each file can take HasUniqueRoleAssignments from its item. Folders follow,
 * each with its subtree, and then files. Lists come last, so each can link to the root folder
 * record already built. Every write assigns through the indexer, so a repeated id replaces the
 * earlier record instead of throwing.
 */
using System;
using System.Collections.Generic;
using UpgradeObjects.Internal;
using UpgradeObjects.Lightweight;

namespace ExportBackupSetService.Builders
{
    /// <summary>
    /// Builds the lightweight copies of a web and of the lists, folders, files and list items
    /// stored inline in it, from the web's upgrade copy. Objects reached twice (a folder listed in
    /// AllFolders and under its parent) are kept once, by id.
    /// </summary>
    internal static class UpgradeLightweightObjectBuilder
    {
        #region Public Build Methods

        public static void AddWeb(Dictionary<Guid, UpgradePBSerializedObject> objects, UpgradeInternalPBWeb web)
        {
            // A web already in the dictionary from another web file is replaced by this copy.
            objects[web.Id] = new UpgradePBWeb
                                  {
                                      Id = web.Id,
                                      Title = web.Title,
                                      ServerRelativeUrl = web.ServerRelativeUrl,
                                      IsRootWeb = web.IsRootWeb,
                                      ParentWeb = web.ParentWeb
                                  };

            // Items first: a file takes its unique role assignments from its list item.
            var items = new Dictionary<Guid, UpgradeInternalPBListItem>();
            // Both ordinary items and folder items go into the lookup; an item id met in two lists
            // keeps the ParentList of the later list.
            foreach (var list in web.Lists)
            {
                foreach (var item in list.Items)
                    AddListItem(objects, items, item, list.Id);
                foreach (var folderItem in list.Folders)
                    AddListItem(objects, items, folderItem, list.Id);
            }

            // The root folder and every folder in AllFolders are walked with their whole subtrees,
            // so a nested folder is built more than once; writing by id leaves one record.
            AddFolder(objects, items, web.RootFolder);
            foreach (var folder in web.AllFolders)
                AddFolder(objects, items, folder);
            // Files already built under their folders are built again here with the same values,
            // which adds files that sit in no walked folder.
            foreach (var file in web.AllFiles)
                AddFile(objects, items, file);

            // Lists are built after the folders because each one looks up its root folder record
            // in the dictionary.
            foreach (var list in web.Lists)
            {
                UpgradePBSerializedObject rootFolder;
                // When the root folder id is not in the dictionary, or belongs to an object that
                // is not a folder, RootFolder ends up null.
                objects.TryGetValue(list.RootFolder, out rootFolder);
                objects[list.Id] = new UpgradePBList
                                       {
                                           Id = list.Id,
                                           Title = list.Title,
                                           Description = list.Description,
                                           RootFolderServerRelativeUrl = list.RootFolderServerRelativeUrl,
                                           Hidden = list.Hidden,
                                           ParentWeb = list.ParentWeb,
                                           ListTemplateType = list.BaseTemplate,
                                           HasUniqueRoleAssignments = list.HasUniqueRoleAssignments,
                                           RootFolder = rootFolder as UpgradePBFolder
                                       };
            }
        }

        #endregion Public Build Methods

        #region Private Build Methods

        private static void AddListItem(Dictionary<Guid, UpgradePBSerializedObject> objects, Dictionary<Guid, UpgradeInternalPBListItem> items,
                                        UpgradeInternalPBListItem item, Guid parentList)
        {
            items[item.Id] = item;
            // ParentList comes from the list being walked, not from the item.
            objects[item.Id] = new UpgradePBListItem
                                   {
                                       Id = item.Id,
                                       OrdinalId = item.OrdinalId,
                                       Name = item.Name,
                                       DisplayName = item.DisplayName,
                                       WebRelativeUrl = item.WebRelativeUrl,
                                       ParentList = parentList,
                                       HasUniqueRoleAssignments = item.HasUniqueRoleAssignments
                                   };
        }

        private static void AddFolder(Dictionary<Guid, UpgradePBSerializedObject> objects, Dictionary<Guid, UpgradeInternalPBListItem> items,
                                      UpgradeInternalPBFolder folder)
        {
            // The folder's ParentListId becomes the record's ParentList.
            objects[folder.Id] = new UpgradePBFolder
                                     {
                                         Id = folder.Id,
                                         ParentWeb = folder.ParentWeb,
                                         ParentList = folder.ParentListId,
                                         ParentFolder = folder.ParentFolder,
                                         ContainingDocumentLibrary = folder.ContainingDocumentLibrary,
                                         Name = folder.Name,
                                         WebRelativeUrl = folder.WebRelativeUrl
                                     };
            foreach (var file in folder.Files)
                AddFile(objects, items, file);
            // Recursion goes as deep as the folders are nested.
            foreach (var subFolder in folder.SubFolders)
                AddFolder(objects, items, subFolder);
        }

        private static void AddFile(Dictionary<Guid, UpgradePBSerializedObject> objects, Dictionary<Guid, UpgradeInternalPBListItem> items,
                                    UpgradeInternalPBFile file)
        {
            UpgradeInternalPBListItem item;
            // A file whose item is not in the lookup gets false for HasUniqueRoleAssignments.
            items.TryGetValue(file.ListItemUniqueId, out item);
            objects[file.Id] = new UpgradePBFile
                                   {
                                       Id = file.Id,
                                       ParentFolder = file.ParentFolder,
                                       Name = file.Name,
                                       ListItemUniqueId = file.ListItemUniqueId,
                                       HasUniqueRoleAssignments = item != null && item.HasUniqueRoleAssignments,
                                       Length = file.Length
                                   };
        }

        #endregion Private Build Methods
    }
}
