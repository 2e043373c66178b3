/*
 * Each public member takes the bytes of a repository row and deserializes them through the same
 * Read(Stream) and version-checking binder that backup set files use. It then replaces the earlier
 * release's wrapper objects with UpgradeObjects types. Request data is a dictionary: its known
 * keys are converted in place, and every other key passes through unchanged. Operation data is a
 * list and is converted whole. Live selection trees go through BuildWebApplication and BuildWeb,
 * which recurse over sub-webs, while backup set objects go through BuildBackupSetObject, which
 * chooses by stored type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Melretro.Pointbackup.Shared;
using Melretro.Pointbackup.Shared.Partial;
using Melretro.Pointbackup.Shared.SPWrappers.BackupSet;
using Melretro.Pointbackup.Shared.SPWrappers.Live;
using UpgradeObjects.Lightweight;

namespace ExportBackupSetService.Service
{
    /// <summary>
    /// The repository members of the export endpoint: they read the data of the repository's
    /// requests, request executions and operations as the earlier release serialized it (selection
    /// trees, backup set objects, search results) and return it as UpgradeObjects types.
    /// </summary>
    internal partial class BackupSetExport
    {
        #region IBackupSetExport Members

        public Dictionary<string, object> GetBackupRequestUpgradeObjectTree(byte[] requestData)
        {
            // A backup request must contain ObjectTrees, or the lookup throws
            // KeyNotFoundException; the same dictionary is returned with only that entry replaced.
            var request = (Dictionary<string, object>)Read(requestData);
            request["ObjectTrees"] = ((List<LivePBWebApplication>)request["ObjectTrees"]).ConvertAll(BuildWebApplication);
            return request;
        }

        public Dictionary<string, object> GetRestoreRequestUpgradeObjectTree(byte[] requestData)
        {
            // Each of the three keys is optional in a restore request, and an absent key stays
            // absent.
            var request = (Dictionary<string, object>)Read(requestData);
            object value;
            // Here ObjectTrees holds backup set objects rather than live trees, so an element of
            // any other type throws ArgumentException.
            if (request.TryGetValue("ObjectTrees", out value))
                request["ObjectTrees"] = ((List<PBSerializedObject>)value).ConvertAll(BuildBackupSetObject);
            // Search results keep only their id, title and url.
            if (request.TryGetValue("SearchResults", out value))
                request["SearchResults"] = ((List<SearchResult>)value).ConvertAll(
                    result => new UpgradeSearchResult { Id = result.Id, Title = result.Title, Url = result.Url });
            // TargetParentTree is a single web application, not a list.
            if (request.TryGetValue("TargetParentTree", out value))
                request["TargetParentTree"] = BuildWebApplication((LivePBWebApplication)value);
            return request;
        }

        public List<UpgradePBWebApplication> GetBackupOperationUpgradeObjectTree(byte[] operationData)
        {
            // The data of a backup operation is the live selection list itself.
            return ((List<LivePBWebApplication>)Read(operationData)).ConvertAll(BuildWebApplication);
        }

        public List<UpgradePBSerializedObject> GetRestoreOperationUpgradeObjectTree(byte[] operationData)
        {
            // The data of a restore operation is a list of backup set objects, each converted as
            // in a restore request's ObjectTrees.
            return ((List<PBSerializedObject>)Read(operationData)).ConvertAll(BuildBackupSetObject);
        }

        #endregion IBackupSetExport Members

        #region Private Methods

        private static object Read(byte[] data)
        {
            // The length is logged before the stream is made, so data must not be null.
            Logger.Instance.Debug(string.Format("Reading {0} bytes of row data", data.Length));
            // Row bytes go through the same Read(Stream) as set files, so data written by the
            // current release also fails here with FileLoadException.
            using (var stream = new MemoryStream(data))
            {
                return Read(stream);
            }
        }

        private static UpgradePBWebApplication BuildWebApplication(LivePBWebApplication webApplication)
        {
            // Selected flags are copied at every level, so the tool keeps the user's selection of
            // web applications, sites and webs.
            return new UpgradePBWebApplication
                       {
                           Id = webApplication.Id,
                           Selected = webApplication.Selected,
                           Sites = webApplication.Sites.ConvertAll(site => new UpgradePBSite
                                                                               {
                                                                                   Id = site.Id,
                                                                                   Selected = site.Selected,
                                                                                   SelectedAllowed = site.SelectedAllowed,
                                                                                   RootWeb = BuildWeb(site.RootWeb)
                                                                               })
                       };
        }

        /// <summary>
        /// BuildWeb calls itself for each sub-web, so its depth equals the nesting of webs.
        /// </summary>
        private static UpgradePBLiveWeb BuildWeb(LivePBWeb web)
        {
            return new UpgradePBLiveWeb
                       {
                           Id = web.Id,
                           Selected = web.Selected,
                           SelectedAllowed = web.SelectedAllowed,
                           Webs = web.Webs.ConvertAll(BuildWeb),
                           Lists = web.Lists.ConvertAll(list => new UpgradePBLiveList
                                                                    {
                                                                        Id = list.Id,
                                                                        Selected = list.Selected,
                                                                        RootFolder = list.RootFolder == null ? null : new UpgradePBFolder
                                                                            {
                                                                                Id = list.RootFolder.Id,
                                                                                ContainingDocumentLibrary = list.RootFolder.ContainingDocumentLibrary
                                                                            }
                                                                    })
                       };
        }

        /// <summary>
        /// The lightweight copy of a web, list (with its root folder), folder, file or list item of
        /// a backup set that a restore names. Any other object throws ArgumentException.
        /// </summary>
        private static UpgradePBSerializedObject BuildBackupSetObject(PBSerializedObject stored)
        {
            // Types are tried in the order web, list, folder, file, list item; the first match
            // decides.
            var web = stored as BackupSetPBWeb;
            if (web != null)
                return new UpgradePBWeb { Id = web.Id, Title = web.Title, ServerRelativeUrl = web.ServerRelativeUrl, IsRootWeb = web.IsRootWeb, ParentWeb = web.ParentWeb };
            var list = stored as BackupSetPBList;
            // The template enum is stored as its int value, and the root folder is built through
            // this method again. The cast to UpgradePBFolder throws InvalidCastException if the
            // stored root folder is not a folder.
            if (list != null)
                return new UpgradePBList
                           {
                               Id = list.Id, Title = list.Title, Description = list.Description,
                               RootFolderServerRelativeUrl = list.RootFolderServerRelativeUrl, Hidden = list.Hidden,
                               ParentWeb = list.ParentWeb, ListTemplateType = (int)list.ListTemplateType,
                               HasUniqueRoleAssignments = list.HasUniqueRoleAssignments,
                               RootFolder = list.RootFolder == null ? null : (UpgradePBFolder)BuildBackupSetObject(list.RootFolder)
                           };
            var folder = stored as BackupSetPBFolder;
            if (folder != null)
                return new UpgradePBFolder
                           {
                               Id = folder.Id, ParentWeb = folder.ParentWeb, ParentList = folder.ParentList, ParentFolder = folder.ParentFolder,
                               ContainingDocumentLibrary = folder.ContainingDocumentLibrary, Name = folder.Name, WebRelativeUrl = folder.WebRelativeUrl
                           };
            var file = stored as BackupSetPBFile;
            if (file != null)
                return new UpgradePBFile
                           {
                               Id = file.Id, ParentFolder = file.ParentFolder, Name = file.Name, ListItemUniqueId = file.ListItemUniqueId,
                               HasUniqueRoleAssignments = file.HasUniqueRoleAssignments, Length = file.Length
                           };
            var item = stored as BackupSetPBListItem;
            if (item != null)
                return new UpgradePBListItem
                           {
                               Id = item.Id, OrdinalId = item.OrdinalId, Name = item.Name, DisplayName = item.DisplayName,
                               WebRelativeUrl = item.WebRelativeUrl, ParentList = item.ParentList, HasUniqueRoleAssignments = item.HasUniqueRoleAssignments
                           };
            // A null argument also ends here, since every as test fails for it, and the message
            // names it "null".
            throw new ArgumentException(string.Format("{0} is not a backup set object.", stored == null ? "null" : stored.GetType().FullName), "stored");
        }

        #endregion Private Methods
    }
}
