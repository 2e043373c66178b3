/*
 * Helper members of the application's management model translate service failures into readable
 * errors, clear cached farm and backup-set data, and query the management service for permissions,
 * database sizes, alert settings and alerts. Permission and lookup queries go through
 * GetManagementService and log failures rather than throw, so callers get false or an empty result
 * when a service cannot be reached. Selection helpers copy checked items from one live
 * web-application tree to another and keep the IIS components on each server in step. GetAlerts
 * reads alerts incrementally using a last-modified watermark, which ClearCachedData resets so the
 * next read is a full one.
 */
using Melretro.Pointbackup.Shared;
using Melretro.Pointbackup.Shared.Partial;
using Melretro.Pointbackup.Shared.Service.Backup;
using Melretro.Pointbackup.Shared.Service.Backup.Partial;
using Melretro.Pointbackup.Shared.Service.Backup.VSS;
using Melretro.Pointbackup.Shared.Service.Backup.VSS.WebApp;
using Melretro.Pointbackup.Shared.Service.Management;
using Melretro.Pointbackup.Shared.Service.Management.Alerting;
using Melretro.Pointbackup.Shared.Service.SearchConditions;
using Melretro.Pointbackup.Shared.SPWrappers;
using Melretro.Pointbackup.Shared.SPWrappers.BackupSet;
using Melretro.Pointbackup.Shared.SPWrappers.Live;
using Melretro.Pointbackup.Shared.VSS;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Melretro.Pointbackup.Application.ManagementModels
{
    public sealed partial class ApplicationModel : ThreadSafeModel, IDisposable
    {
        #region Helper Functions

        /// <summary>
        /// Translate common exceptions into friendlier exceptions for display.
        /// </summary>
        public Exception GetFriendlyException(Exception ex)
        {
            // Unless one of the patterns below matches, the original exception is returned as is;
            // a null input returns null.
            Exception friendlyException = ex;
            if (ex != null)
            {
                // This branch covers null-argument errors and timeouts. Because the tests below
                // are else-ifs, an exception matching this one but raised from an unlisted Source
                // is returned unchanged and is not checked against the later patterns.
                if (ex.InnerException != null &&
                    (ex.InnerException is NullReferenceException ||
                     ex.InnerException is ArgumentNullException ||
                     (ex.InnerException.InnerException != null && ex.InnerException.InnerException is TimeoutException) ||
                     ex.Message.StartsWith("Timeout expired.")))
                {
                    // The choice is made on the inner exception's Source, which names the assembly
                    // that threw, so the message can point at the service that failed.
                    switch (ex.InnerException.Source)
                    {
                        case "PBBackupService":
                        case "Microsoft.SharePoint":

                            friendlyException = new PBApplicationException("The Backup Service encountered an error. Ensure that the Backup Service is running as a farm administrator account.", ex);
                            break;
                        case "PBManagementService":
                            friendlyException = new PBApplicationException("The Management Service encountered an error. Ensure that the Melretro SharePoint backup Repository is online.", ex);
                            break;
                    }
                }
                else if (ex.InnerException != null && ex.InnerException is System.Runtime.Remoting.RemotingException && ex.Message.StartsWith("The method") && ex.Message.Contains("was not found") && ex.Message.Contains("IBackupService"))
                {
                    friendlyException = new PBApplicationException("The Backup Service needs to be upgraded.", ex);
                }
                else if (ex.InnerException != null && ex.InnerException is InvalidOperationException && ex.Message.StartsWith(string.Format("Service {0} was not found on computer", "PBBackupService")))
                {
                    // Only the service name is swapped; the rest of the original message, such as
                    // the computer name, is kept.
                    friendlyException = new PBApplicationException(ex.Message.Replace("Service PBBackupService", "The Brabefen SharePoint Backup Service"), ex);
                }
                else if (ex is System.IO.FileLoadException && ex.Message.Contains("PBShared, Version=1.0.0.0"))
                {
                    friendlyException = new PBApplicationException("The Management Service is an older version.", ex);
                }
            }
            return friendlyException;
        }

        /// <summary>
        /// Reset all web applications for a farm.
        /// </summary>
        /// <param name="farmId"></param>
        public void ClearWebAppsAndFarmServers(Guid farmId)
        {
            // Entries are emptied but their keys stay, so a later lookup finds an empty collection
            // for this farm rather than no entry.
            if (farmWebApps.ContainsKey(farmId))
            {
                farmWebApps[farmId].Clear();
            }
            if (allLiveServers.ContainsKey(farmId))
            {
                allLiveServers[farmId].Clear();
            }
            // Fully populated web apps are held only for the active farm, so they are dropped just
            // when that farm is the one being reset. activeFarmConnection must be set before this
            // is called.
            if (farmId == activeFarmConnection.Id)
            {
                ClearPopulatedWebApps();
            }
        }

        /// <summary>
        /// Reset all fully populated web applications.
        /// </summary>
        public void ClearPopulatedWebApps()
        {
            if (populatedWebApps != null)
            {
                populatedWebApps.Clear();
            }
        }

        /// <summary>
        /// Reset all temporary data.
        /// </summary>
        public void ClearCachedData()
        {
            // Clearing the today-status totals with the rest keeps the summary counts from showing
            // data for a farm or period that is no longer loaded.
            todayStatusModel.ClearAlertSummaryTotals();
            todayStatusModel.ClearStatusSummaryTotals();

            ClearPopulatedWebApps();

            if (backupSetOperationConfigIds != null)
            {
                backupSetOperationConfigIds.Clear();
            }

            if (partialBackupSetList != null)
            {
                partialBackupSetList.Clear();
            }

            if (vssBackupSetList != null)
            {
                vssBackupSetList.Clear();
            }

            if (requestExecutions != null)
            {
                requestExecutions.Clear();
            }

            if (partialBackupSetObjects != null)
            {
                partialBackupSetObjects.Clear();
            }

            if (loadingObjects.Value != null)
            {
                loadingObjects.Value.Clear();
            }

            if (backupSetLoadStatuses.Value != null)
            {
                backupSetLoadStatuses.Value.Clear();
            }

            if (BackupSetFullControl != null)
            {
                BackupSetFullControl.Clear();
            }

            // Resetting the watermarks makes the next GetAlerts call, and the other reads using
            // these dates, fetch everything again instead of only rows changed since the last
            // read.
            lastModifiedDateForAlerts = null;
            lastModifiedDateForOperations = null;
            lastModifiedDateForTodaysAlerts = null;
            lastModifiedDateForTodaysOperations = null;
        }

        /// <summary>
        /// This function checks that a PBList is a document library.
        /// </summary>
        /// <param name="pbList">Reference to list to be examined.</param>
        /// <returns></returns>
        public bool IsDocumentLibrary(PBList pbList)
        {
            bool isDocLibrary = false;
            // A list counts as a document library when its root folder's ContainingDocumentLibrary
            // is the list's own Id. Lists of any other PBList subtype, or lists with no root
            // folder, give false.
            if (pbList is BackupSetPBList)
            {
                BackupSetPBList backupList = pbList as BackupSetPBList;
                if (backupList != null && backupList.RootFolder != null && backupList.RootFolder.ContainingDocumentLibrary == backupList.Id)
                {
                    isDocLibrary = true;
                }
            }
            else if (pbList is LivePBList)
            {
                LivePBList liveList = pbList as LivePBList;
                if (liveList != null && liveList.RootFolder != null && liveList.RootFolder.ContainingDocumentLibrary == liveList.Id)
                {
                    isDocLibrary = true;
                }
            }
            return isDocLibrary;
        }
        /// <summary>
        /// This function checks to see if the background worker has been canceled.
        /// If so, the event arguments are marked as canceled and true is returned.
        /// </summary>
        public bool CheckForWorkerCancellation(BackgroundWorker worker, DoWorkEventArgs e)
        {
            bool result = false;
            // Setting e.Cancel lets the worker's completion handler see the run as cancelled; a
            // caller should stop its work when this returns true.
            if (worker != null && e != null && worker.CancellationPending)
            {
                e.Cancel = true;
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Checks if user has permissions to perform actual security functions at the server level.
        /// </summary>
        public bool IsUserMgmtServiceAdmin(Uri managementServiceEndpoint, string username)
        {
            // The endpoint is used for logging before the try, so it must not be null; a null
            // would throw from here instead of returning false.
            Logger.Instance.Debug(string.Format("IsUserMgmtServiceAdmin({0}, {1})", managementServiceEndpoint.ToString(), username));
            try
            {
                return GetManagementService(managementServiceEndpoint).IsUserLocalAdmin(username);
            }
            catch (Exception ex)
            {
                //Can't tell if a Permission issue, or management and back-up services aren't really running or 
                //possibly network/config issue with share-services domains, so log as is and return false
                Logger.Instance.Debug(ex);
            }

            return false;
        }

        /// <summary>
        /// Checks if user has permissions to perform actual security functions at the farm level.
        /// </summary>
        public bool IsUserSPFarmAdmin(string username, Guid farmId)
        {
            // Uses the endpoint of the active farm connection, so activeFarmConnection must be
            // set.
            return IsUserSPFarmAdmin(activeFarmConnection.ManagementServiceEndpoint, username, farmId);
        }

        /// <summary>
        /// Any failure is logged at error level and reported as false, so "not an admin" and
        /// "service unreachable" look the same to the caller.
        /// </summary>
        public bool IsUserSPFarmAdmin(Uri managementServiceEndpoint, string username, Guid farmId)
        {
            Logger.Instance.Debug(string.Format("IsUserSPFarmAdmin({0}, {1})", managementServiceEndpoint.ToString(), username));
            bool isFarmAdmin = false;
            try
            {
                isFarmAdmin = GetManagementService(managementServiceEndpoint).IsUserSPFarmAdmin(username, farmId);
                Logger.Instance.Debug(string.Format("IsFarmAdmin = {0}", isFarmAdmin));
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
            }
            return isFarmAdmin;
        }

        /// <summary>
        /// Checks if user has permissions to perform actual security functions at the site collection level.
        /// </summary>
        public bool IsUserFullControlByPolicy(Guid webAppId, string webAppName, string username, Guid farmId)
        {
            Logger.Instance.Debug(string.Format("IsUserFullControlByPolicy(webAppId={0}, webAppName={1}, username={2})", webAppId, webAppName, username));

            bool isUserFullControl = false;

            //Can't tell if a Permission issue, or management and back-up services aren't really running or 
            //possibly network/config issue with share-services domains, so log as is and return false
            try
            {
                // This call uses the parameterless GetManagementService overload rather than an
                // endpoint passed in by the caller.
                isUserFullControl = GetManagementService().IsUserFullControlByPolicy(webAppId, webAppName, username, farmId);
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug(ex);
            }

            return isUserFullControl;
        }

        /// <summary>
        /// Checks if the farm is a MOSS farm.
        /// </summary>
        public bool IsLocalFarmMoss(Uri managementServiceEndpoint, Guid farmId)
        {
            Logger.Instance.Debug("isLocalFarmMoss");
            bool isLocalFarmMoss = false;
            try
            {
                isLocalFarmMoss = GetManagementService(managementServiceEndpoint).IsLocalFarmMoss(farmId);
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug(ex);
            }

            return isLocalFarmMoss;
        }

        /// <summary>
        /// Checks if a config represents a differential backup
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        public bool IsDifferentialBackupType(OperationConfig config)
        {
            // A null config, or any config type other than these two, is not differential.
            return (config is PartialOperationConfig && ((PartialOperationConfig)config).PartialBackupType == PartialBackupType.Differential) ||
                (config is VssOperationConfig && ((VssOperationConfig)config).BackupType == VssBackupType.Differential);
        }

        /// <summary>
        /// This function checks that if the source web site has had its selected property
        /// set to true in the tree, that the target web site has that property also set
        /// to true. If not, the target selected property is set to true. If the current
        /// user does not have full control to the site, the function returns false.
        /// </summary>
        /// <param name="sourceWebApp"></param>
        /// <param name="targetWebApp"></param>
        /// <param name="username"></param>
        /// <returns></returns>
        public bool CheckPermissionsAndMarkObjectsSelected(LivePBWebApplication sourceWebApp, LivePBWebApplication targetWebApp, string username, Guid farmId)
        {
            // Starts true, so null source or target objects count as success and nothing is
            // marked.
            bool fullControl = true;
            if (sourceWebApp != null && targetWebApp != null)
            {
                // Selecting the whole web application needs farm admin rights; without them the
                // method returns false without walking any sites.
                if (sourceWebApp.Selected == true)
                {
                    if (IsUserSPFarmAdmin(username, farmId))
                    {
                        targetWebApp.Selected = true;
                    }
                    else
                    {
                        fullControl = false;
                    }
                }
                if (fullControl)
                {
                    // Sites that exist in the source but not in the target are skipped.
                    foreach (LivePBSite sourceSite in sourceWebApp.Sites)
                    {
                        LivePBSite targetSite = null;
                        if (targetWebApp.Sites.ContainsKey(sourceSite.Id))
                        {
                            targetSite = targetWebApp.Sites[sourceSite.Id];
                        }
                        if (targetSite != null)
                        {
                            // A selected site is marked in the target and its webs are not walked,
                            // since the site selection covers them. Marks already made before a
                            // false return stay set.
                            if (sourceSite.Selected == true)
                            {
                                if (targetSite.SelectedAllowed)
                                {
                                    targetSite.Selected = true;
                                    continue;
                                }
                                else
                                {
                                    return false;
                                }
                            }
                            // Sites that are not themselves selected are walked at web level to
                            // copy selections made further down the tree.
                            fullControl = CheckPermissionsAndMarkObjectsSelected(sourceSite.RootWeb, targetSite.RootWeb);
                            if (!fullControl)
                            {
                                return false;
                            }
                        }
                    }
                }
            }
            return fullControl;
        }
        /// <summary>
        /// This function checks that if the source web has had its selected property
        /// set to true in the tree, that the target web has that property also set
        /// to true, and then recursively calls back to this same function with any
        /// child webs. If not, the target selected property is set to true. If the 
        /// current user does not have full control to the site, the function 
        /// returns false.
        /// </summary>
        /// <param name="sourceParentWeb"></param>
        /// <param name="targetParentWeb"></param>
        /// <returns></returns>
        private bool CheckPermissionsAndMarkObjectsSelected(LivePBWeb sourceParentWeb, LivePBWeb targetParentWeb)
        {
            if (sourceParentWeb != null && targetParentWeb != null)
            {
                // Example: source child web A is selected and the target has A with
                // SelectedAllowed, so target A is marked and its children are skipped; if the
                // target lacks A or does not allow selection, the whole check returns false.
                foreach (LivePBWeb sourceWeb in sourceParentWeb.Webs)
                {
                    LivePBWeb targetWeb = null;
                    if (targetParentWeb.Webs.ContainsKey(sourceWeb.Id))
                    {
                        targetWeb = targetParentWeb.Webs[sourceWeb.Id];
                    }
                    if (sourceWeb.Selected == true)
                    {
                        if (targetWeb != null)
                        {
                            if (targetWeb.SelectedAllowed)
                            {
                                targetWeb.Selected = true;
                                continue;
                            }
                            else
                            {
                                return false;
                            }
                        }
                        // Unlike the site level, a selected web that is missing from the target is
                        // a failure, not a skip.
                        return false;
                    }
                    // For an unselected web the walk goes one level down. A null targetWeb makes
                    // that call return true at once, so unselected branches missing in the target
                    // are ignored.
                    if (!CheckPermissionsAndMarkObjectsSelected(sourceWeb, targetWeb))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Ensures that each IIS Metabase component is selected or not selected the same way
        /// as the IIS Configuration component on the same server.
        /// </summary>
        /// <param name="vssComponents"></param>
        public void MatchIISFarmComponentSelections(IEnumerable<VssComponent> vssComponents)
        {
            try
            {
                if (vssComponents != null)
                {
                    // Components are matched on their display name as given by
                    // VssFarmComponentHelper; the collection is enumerated again for each
                    // configuration component.
                    foreach (VssComponent iisConfigComponent in vssComponents.Where(c => VssFarmComponentHelper.GetDisplayName(c).Equals("IIS Configuration")))
                    {
                        try
                        {
                            // Server names are compared ignoring case. SingleOrDefault throws if a
                            // server has more than one matching metabase component; the inner
                            // catch logs that and moves on to the next server.
                            VssComponent iisMetaComponent = vssComponents.SingleOrDefault(c => VssFarmComponentHelper.GetDisplayName(c).Equals("IIS Metabase") && string.Compare(c.ServerName, iisConfigComponent.ServerName, true) == 0);
                            if (iisMetaComponent != null)
                            {
                                // The configuration component decides; the metabase one only
                                // follows its Selected value.
                                iisMetaComponent.Selected = iisConfigComponent.Selected;
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Instance.Debug(ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug(ex);
            }
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
        }
        #endregion

        #region Helper Methods

        /// <summary>
        /// The copy is built from the listed properties only; parent links are carried over as the
        /// same values.
        /// </summary>
        private BackupSetPBList CloneBackupSetPBList(BackupSetPBList sourceList)
        {
            return new BackupSetPBList(
                    sourceList.Id,
                    sourceList.Title,
                    sourceList.Description,
                    sourceList.RootFolderServerRelativeUrl,
                    sourceList.Hidden,
                    sourceList.ParentWeb,
                    sourceList.ListTemplateType,
                    sourceList.HasUniqueRoleAssignments
                    );
        }
        
        private BackupSetPBFile CloneBackupSetPBFile(BackupSetPBFile sourceFile)
        {
            return new BackupSetPBFile(
                    sourceFile.Id,
                    sourceFile.ParentFolder,
                    sourceFile.Name,
                    sourceFile.ListItemUniqueId,
                    sourceFile.HasUniqueRoleAssignments,
                    sourceFile.Length
                    );
        }
        
        private BackupSetPBFolder CloneBackupSetPBFolder(BackupSetPBFolder sourceFolder)
        {
            return CloneBackupSetPBFolder(sourceFolder, sourceFolder.WebRelativeUrl);
        }
        
        /// <summary>
        /// This overload lets a caller give the copy a different web-relative URL while keeping the
        /// other values.
        /// </summary>
        private BackupSetPBFolder CloneBackupSetPBFolder(BackupSetPBFolder sourceFolder, string newUrl)
        {
            return new BackupSetPBFolder(
                    sourceFolder.Id,
                    sourceFolder.ParentWeb,
                    sourceFolder.ParentList,
                    sourceFolder.ParentFolder,
                    sourceFolder.ContainingDocumentLibrary,
                    sourceFolder.Name,
                    newUrl
                    );
        }
        
        private BackupSetPBListItem CloneBackupSetPBListItem(BackupSetPBListItem sourceItem)
        {
            return CloneBackupSetPBListItem(sourceItem, sourceItem.WebRelativeUrl);
        }
        
        /// <summary>
        /// As with folders, the URL can be replaced while the remaining values come from the source
        /// item.
        /// </summary>
        private BackupSetPBListItem CloneBackupSetPBListItem(BackupSetPBListItem sourceItem, string newUrl)
        {
            return new BackupSetPBListItem(
                    sourceItem.Id,
                    sourceItem.OrdinalId,
                    sourceItem.Name,
                    sourceItem.DisplayName,
                    newUrl,
                    sourceItem.ParentList,
                    sourceItem.HasUniqueRoleAssignments
                    );
        }

        /// <summary>
        /// Builds the list of parent ids (list and webs) for a file in a partial backup set.
        /// </summary>
        public List<Guid> GetParentGuidStack(Guid backupSet, string backupSetRoot, Guid fileGuid)
        {
            // The result is ordered from the nearest parent outwards: the list first if there is
            // one, then webs up to the root. The file and its folder are not included.
            List<Guid> parentGuids = new List<Guid>();
            // The objects found are cast directly, so each id must resolve to an object of the
            // expected type or the cast throws.
            BackupSetPBFile file = (BackupSetPBFile)GetPartialBackupSetObject(backupSet, backupSetRoot, fileGuid);
            if (file != null)
            {
                BackupSetPBFolder folder = (BackupSetPBFolder)GetPartialBackupSetObject(backupSet, backupSetRoot, file.ParentFolder);
                if (folder != null)
                {
                    Guid parentId;
                    if (folder.ParentList != Guid.Empty)
                    {
                        // Example: a file in a folder of list L, in web W2 under root web W1,
                        // gives L here, then W2 and W1 from the loop, for [L, W2, W1].
                        parentId = folder.ParentList;
                        parentGuids.Add(parentId);
                        BackupSetPBList list = (BackupSetPBList)GetPartialBackupSetObject(backupSet, backupSetRoot, parentId);
                        if (list != null)
                        {
                            parentId = list.ParentWeb;
                        }
                        else
                        {
                            // If the list cannot be loaded, the result stops at the list id alone.
                            parentId = Guid.Empty;
                        }
                    }
                    else
                    {
                        parentId = folder.ParentWeb;
                    }

                    // Each id is added before it is looked up, so the root web, or a web that
                    // cannot be loaded, is still the last entry.
                    while (parentId != Guid.Empty)
                    {
                        parentGuids.Add(parentId);
                        BackupSetPBWeb web = (BackupSetPBWeb)GetPartialBackupSetObject(backupSet, backupSetRoot, parentId);
                        if (web == null || web.IsRootWeb || !web.ParentWeb.HasValue)
                        {
                            parentId = Guid.Empty;
                        }
                        else
                        {
                            parentId = web.ParentWeb.Value;
                        }
                    }
                }
            }
            return parentGuids;
        }

        /// <summary>
        /// Retrieves the sizes of the given content databases.
        /// </summary>
        public IDictionary<string, long> RetrieveContentDbsSize(IList<VssComponent> databaseComponents, Guid farmId)
        {
            try
            {
                // Any failure is logged and turns into an empty dictionary, so callers cannot tell
                // it apart from having no sizes.
                return GetManagementService().RetrieveDatabasesSize(databaseComponents, farmId);
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug(ex);
            }
            return new Dictionary<string, long>();
        }

        public AlertConfig GetDefaultAlertConfig()
        {
            // These alert-config calls pass exceptions up unchanged, without GetFriendlyException.
            return GetManagementService().GetDefaultAlertConfig();
        }

        public void SaveAlertConfig(AlertConfig alertConfig)
        {
            GetManagementService().SaveAlertConfig(alertConfig);
        }

        public void TestSmtpConnection(AlertConfig alertConfig)
        {
            GetManagementService().TestSmtpConnection(alertConfig);
        }

        /// <summary>
        /// Retrieves the alerts for the active farm that match the filter.
        /// </summary>
        public List<SearchAlertResult> GetAlerts(ServerStatusFilter filter, bool fullRefresh, out bool fullResultsReturned)
        {
            // filter is read before the try, so it must not be null.
            Logger.Instance.Debug(string.Format("GetAlerts({0})", filter.ToString()));
            List<SearchAlertResult> alerts = null;
            fullResultsReturned = false;
            try
            {
                List<SearchCondition> conditions = new List<SearchCondition>();
                // Filter dates are converted to UTC before they go to the service; a date whose
                // Kind is unspecified is treated as local time by ToUniversalTime.
                conditions.Add(new AlertDateSearchCondition(ConditionOperator.GreaterThanOrEqual, filter.FromDate.ToUniversalTime()));
                conditions.Add(new AlertDateSearchCondition(ConditionOperator.LessThanOrEqual, filter.ToDate.ToUniversalTime()));
                conditions.Add(new RequestFarmIdSearchCondition(ActiveFarmConnection.ActiveFarm));
                // Incremental read: only alerts changed after the stored watermark are asked for,
                // unless the caller forces a full refresh or no watermark exists yet.
                if (!fullRefresh && lastModifiedDateForAlerts.HasValue)
                {
                    Logger.Instance.Debug("   GetAlerts(): Adding condition for last modified date: " + lastModifiedDateForAlerts.Value.ToLocalTime().ToString());
                    conditions.Add(new LastModifiedDateSearchCondition(ConditionOperator.GreaterThan, lastModifiedDateForAlerts.Value));
                }
                conditions.Add(CreateConditionForExcludedTypesByMode());

                DateTime? newLastModifiedDate = null;
                alerts = GetManagementService().SearchAlertsForUI(conditions, out fullResultsReturned, out newLastModifiedDate);
                // With no watermark the query had no last-modified limit, so the result is treated
                // as complete even if the service reports otherwise. Example: first call with
                // fullRefresh false and a null watermark, the service returns false, and it is set
                // to true here.
                if (!fullResultsReturned && !fullRefresh && !lastModifiedDateForAlerts.HasValue)
                {
                    fullResultsReturned = true;
                }

                // The cancel flag is checked only after the service call returns. A cancelled read
                // returns null and leaves the watermark unchanged, so the next call asks again
                // from the old point.
                if (Cancel_GetAlerts)
                {
                    Logger.Instance.Debug("   GetAlerts() canceled.");
                    return null;
                }

                if (alerts != null)
                {
                    Logger.Instance.Debug(string.Format("   GetAlerts(): SearchAlertsForUI() returned {0} rows.", alerts.Count));
                }

                // The watermark moves forward only when the service returns a date, so the next
                // incremental call starts from the newest change seen.
                if (newLastModifiedDate.HasValue)
                {
                    Logger.Instance.Debug("   GetAlerts(): Setting new last modified date: " + newLastModifiedDate.Value.ToLocalTime().ToString());
                    lastModifiedDateForAlerts = newLastModifiedDate;
                }
            }
            catch (Exception ex)
            {
                // Errors are passed through GetFriendlyException, so callers get either a readable
                // application exception or the original one.
                throw GetFriendlyException(ex);
            }
            return alerts;
        }
        #endregion
    }
}
