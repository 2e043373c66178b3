/*
 * Runs one VSS backup on this server and records its results in a VssBackupSetMetadata. Requested
 * components are matched against the cached component list, and selected service applications are
 * expanded into their database and child components. Writer and non-writer components are then
 * selected, the volumes they touch are snapshotted, and each snapshot is exposed under a numbered
 * temporary folder. Files are copied from those folders through the copy engine, and only
 * components that copy successfully are added to the metadata. Components with remote dependencies
 * are grouped per server into remote operation configs, which are sent inside the snapshot lock
 * and awaited after it. A dependent operation instead backs up only the RemoteDependencies handed
 * to it. volumesToSnapshot, snapshotVolumes and exposedSnapshotVolumes fill in that order, and
 * every path translation after DoSnapshotSet reads them.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Alphaleonis.Win32.Vss;
using Melretro.Pointbackup.Shared;
using Melretro.Pointbackup.Shared.Helpers;
using Melretro.Pointbackup.Shared.Service.Backup;
using Melretro.Pointbackup.Shared.Service.Backup.VSS;
using Melretro.Pointbackup.Shared.SPWrappers.Live;
using Melretro.Pointbackup.Shared.SQL;
using Melretro.Pointbackup.Shared.VSS;
using Melretro.Pointbackup.Shared.VSS.ApplicationService;
using Melretro.Pointbackup.Service.Backup.VSS.Backup.PowerShell;
using Melretro.IO.Compression;
using Melretro.IO.File;
using Melretro.Pointbackup.Service.Backup.VSS.Cache;
using Melretro.Pointbackup.Service.Backup.VSS.File;
using Melretro.Pointbackup.Service.Backup.VSS.Helpers;
using VssBackupType = Melretro.Pointbackup.Shared.VssBackupType;
using VssComponentType = Melretro.Pointbackup.Shared.VssComponentType;
using AlphaVssBackupType = Alphaleonis.Win32.Vss.VssBackupType;

namespace Melretro.Pointbackup.Service.Backup.VSS.Backup
{
    /// <summary>
    /// Holds the state of one backup run. The volume lists, the snapshot maps, the changed-file map
    /// and the service application maps are only ever added to, and exposedSnapshotVolumes uses
    /// Add, so entries from a run stay in the instance afterwards.
    /// </summary>
    internal sealed class VssBackupEngine: VssEngineBase
        {
        #region ================================================================================ * PRIVATE CONSTANTS * ================================================================================

        /// <summary>
        /// Static, so every engine in the process shares it. ExecuteVssBackup holds it from
        /// StartSnapshotSet through copying and unexposing, so two engines never build, snapshot
        /// and copy at the same time. Waiting for remote operations and writing the documents
        /// happen after it is released.
        /// </summary>
        private static object WriterLock = new object();
        /// <summary>
        /// Used in Backup as the longest wait on VssCacheManager's BackupWaitHandle before the VSS
        /// work starts anyway.
        /// </summary>
        private const int VssGetComponentsTimeout = 600; // waiting time to get components is 600 seconds 

        #endregion

        #region ================================================================================ Fields ================================================================================
        #region -------- PRIVATE --------
        /// <summary>
        /// Backup configuration.
        /// </summary>
        private readonly InternalVssBackupOperationConfig backupConfig = null;
        /// <summary>
        /// Built in the constructor with the same OperationMessages list, so its warnings appear
        /// with the engine's own. In ExecuteVssBackup, WriteFarmConfigurationData runs on its own
        /// thread, and Stop and Stopped are polled after BackupComplete.
        /// </summary>
        private readonly FarmConfigBackup farmConfigBackup = null;
        /// <summary>
        /// Set only after the farm configuration thread starts. The wait loop after BackupComplete
        /// sleeps only while this is true; otherwise it forces SetStopped at once.
        /// </summary>
        private bool farmConfigBackupStarted = false;
        /// <summary>
        /// List that holds the service applications and its list of components that will be backed up.     
        /// </summary>
        private readonly IDictionary<String, VssAppServiceNonWriterComponent> m_ServiceApplicationDependencyMap = new Dictionary<string, VssAppServiceNonWriterComponent>(StringComparer.CurrentCultureIgnoreCase);

        /// <summary>
        /// Service application tracking list, this list is used in order to determine which service application have been processed
        /// in order to avoid putting several components from the same service application on the backup set metadata class
        /// </summary>
        private readonly IList<Guid> m_ServiceApplicationTrackingList = new List<Guid>();

        /// <summary>
        /// The last list of available VssComponents on this server.
        /// </summary>
        private IList<VssComponent> lastVssComponents = new List<VssComponent>();

        /// <summary>
        /// List of volumes being snapshot
        /// </summary>
        private readonly List<string> volumesToSnapshot = new List<string>();
        /// <summary>
        /// Map of snapshot ID to volume letter
        /// </summary>
        private readonly Dictionary<Guid, List<string>> snapshotVolumes = new Dictionary<Guid, List<string>>();
        /// <summary>
        /// List of volumes that have been exposed as a local path
        /// </summary>
        private readonly Dictionary<string, string> exposedSnapshotVolumes = new Dictionary<string, string>();

        /// <summary>
        /// List of files changed since last full backup set for non-writer components
        /// </summary>
        private readonly Dictionary<FileDescription, StringCollection> nonWriterComponentsDiffChangedFiles = new Dictionary<FileDescription, StringCollection>();

        /// <summary>
        /// Mount points that are not drive roots, used by RetrieveVolumePath to map a file path to
        /// its volume. The constructor wraps the WMI result in a deferred OrderByDescending, so the
        /// sort reruns on each enumeration. Descending string order puts a nested path such as
        /// C:\Mount\Data before its parent C:\Mount, so the first prefix match is the deepest mount
        /// point.
        /// </summary>
        private readonly IEnumerable<string> noRootMountPoints;

        #endregion
        #endregion

        #region ============================================================================== Constructors ==============================================================================

        /// <summary>
        /// Builds everything the run needs before Backup is called: it casts the config, caches the
        /// mount points, creates the farm configuration helper, starts the copy engine settings,
        /// seeds the backup set metadata and creates the backup set directory. The cast throws if
        /// the operation carries any other config type.
        /// </summary>
        internal VssBackupEngine(VssBackupOperation operation)
            : base(operation)
        {
            backupConfig = (InternalVssBackupOperationConfig)operation.OperationConfig;

            noRootMountPoints = WmiHelper.GetNoRootMountPoints();
            // OrderByDescending returns a lazy query over the WMI list, so RetrieveVolumePath
            // sorts again on every lookup; the ordering is what makes the longest matching mount
            // point win.
            noRootMountPoints = noRootMountPoints.OrderByDescending(p => p); // we need to start with longest paths first

            // Shares OperationMessages with the engine, so farm configuration warnings land in the
            // same message list that the operation reports.
            farmConfigBackup = new FarmConfigBackup(backupConfig, OperationMessages);

            // The copy engine must exist before any CopyFilesForComponent or
            // RecursiveCopyFilesForComponent call. Backup and ExecuteVssBackup stop it in their
            // finally blocks, and UnexposeShadowCopies stops it before removing exposed paths.
            InitializeCopyEngine(CompressorMode.Off, 
                                 backupConfig.CompressionLevel, 
                                 1, 
                                 backupConfig.EncryptionType, 
                                 backupConfig.PrivateKey, 
                                 BackupServer.Instance.ServiceConfig.FileCopierBufferSize);
            // Seeds the metadata with the identities, names, compression, encryption, backup type
            // and sector and buffer sizes from the config. Later steps add components, LSN
            // entries, document file names, sizes and status to this object, and
            // WriteVssBackupSetMetadata serializes it.
            this.BackupSetMetadata = new VssBackupSetMetadata(Constants.ServiceCurrentVersion, 
                                                              backupConfig.OperationBackupSetGuid,
                                                              backupConfig.RequestExecutionGuid,
                                                              backupConfig.OperationGuid,
                                                              backupConfig.BackupSetName, 
                                                              backupConfig.BackupSetDescription, 
                                                              backupConfig.CompressionLevel, 
                                                              backupConfig.EncryptionType, 
                                                              backupConfig.BackupType, 
                                                              backupConfig.BytesPerSector, 
                                                              BackupServer.Instance.ServiceConfig.FileCopierBufferSize,
                                                              backupConfig.IsDependentOperation,
															              backupConfig.IsAdhoc,
                                                              backupConfig.Username,
                                                              backupConfig.RequestSource);
            // Only a non-empty configured name replaces what the metadata constructor set.
            // WriteXmlDocuments and WriteVssBackupSetMetadata do their own fallback to the
            // upper-cased machine name when building file names.
            if (!String.IsNullOrEmpty(backupConfig.BackupServerName))
                this.BackupSetMetadata.BackupServerName = backupConfig.BackupServerName;

            // Creates the backup set directory before any component folder, server folder or
            // document is written beneath it.
            this.Operation.CreateBackupSetDirectory(this.StorageSession);
        }

        #endregion

        #region ================================================================================ Properties ================================================================================

        internal InternalVssBackupOperationConfig BackupConfig
        {
            get { return backupConfig; }
        }

        /// <summary>
        /// The VSS backup type of this run, which can differ from backupConfig.BackupType.
        /// GetDifferentialBaseLsns handles a Differential config running with Full here. It picks
        /// the SetBackupState mapping and decides which components the selection loop takes, by
        /// their VssBackupTypeToDo. It also chooses the _Full or _Diff suffix of the documents.
        /// </summary>
        public VssBackupType CurrentBackupType { get; set; }

        /// <summary>
        /// Gets or sets the temporary folder used for the service application backup.
        /// </summary>
        private string ServiceApplicationTempDir { get; set; }

        #endregion

        #region ================================================================================ Methods ================================================================================
        /// <summary>
        /// Rebuilds OperationConfig.Components in place and keeps its order. Unselected requests
        /// are kept as they are. Selected requests are matched against the freshly cached
        /// components. A matched writer component is replaced by the cached instance, which carries
        /// the current dependencies and logical path. A matched service application component keeps
        /// the request object but is retargeted to this machine. An unmatched request is kept with
        /// a warning.
        /// </summary>
        internal void UpdateComponentsDependencies()
        {
            // If the cache lookup throws, lastVssComponents keeps its previous value. On a new
            // engine that is an empty list, so every selected component then falls into the
            // not-found branch below.
            this.UpdateActualVssComponentsAvailable();
            List<VssComponent> newOperationComponents = new List<VssComponent>();

            // foreach component selected checks the the list of components available
            foreach (VssComponent requestedComponent in OperationConfig.Components)
            {
                if (!requestedComponent.Selected)
                {
                    newOperationComponents.Add(requestedComponent);
                    continue;
                }

                // The match needs the same name, ignoring case, and the same category. It also
                // needs the same server, unless the cached entry is a
                // VssAppServiceNonWriterComponent, whose server is not compared. For example, a
                // request for a service application on SRV2 still matches a cached one reported by
                // this server.
                VssComponent currentProtectionComponent = this.lastVssComponents.FirstOrDefault(c => c.Name.Equals(requestedComponent.Name, StringComparison.CurrentCultureIgnoreCase)
                                                                                                          && c.Category == requestedComponent.Category
                                                                                                          && (c.ServerName.Equals(requestedComponent.ServerName,
                                                                                                                                  StringComparison.CurrentCultureIgnoreCase)
                                                                                                              || c is VssAppServiceNonWriterComponent));

                // The requested object itself stays in the list, so later selection works with the
                // dependencies and logical path stored in the request.
                if (currentProtectionComponent == null)
                {
                    newOperationComponents.Add(requestedComponent);
                    Logger.Instance.Warn(string.Format("Component not found '{0}({1})', its dependency won't be upated.", requestedComponent.Name, requestedComponent.ServerName));
                    continue;
                }

                /* Changes were required for Office Web App 2013 sever farm installation which does not have
                 * dependency chat for component's parent name to be part of scenario and server space also
                 * does not match */
                if (currentProtectionComponent is VssAppServiceNonWriterComponent)
                {
                    // The match above ignored the server for this type, so the request is pinned
                    // to this machine. ExecuteVssBackup then expands it locally into its database
                    // and child components.
                    requestedComponent.ServerName = Environment.MachineName;
                    newOperationComponents.Add(requestedComponent);
                    continue;
                }

                // The cached instance takes over the request's selection and last full backup
                // data. ExecuteVssBackup skips any component whose LastFullBackupConfig is null or
                // whose VssBackupTypeToDo differs from CurrentBackupType.
                currentProtectionComponent.Selected = true;
                currentProtectionComponent.LastFullBackupConfig = requestedComponent.LastFullBackupConfig;

                newOperationComponents.Add(currentProtectionComponent);
            }

            // Clears and refills the same collection rather than assigning a new one, so anything
            // holding a reference to OperationConfig.Components sees the reconciled list.
            this.OperationConfig.Components.Clear();
            newOperationComponents.ForEach(c => this.OperationConfig.Components.Add(c));
            
        }

        /// <summary>
        /// Entry point of a run. For a non-dependent operation it first reconciles components. If
        /// CheckIfVssOperationIsNeeded says no VSS work is needed, it backs up only the selected
        /// service applications and returns. Otherwise a dependent operation runs ExecuteVssBackup
        /// directly, and an originating one first coordinates with VssCacheManager's
        /// BackupWaitHandle.
        /// </summary>
        internal void Backup()
        {
            if (!OperationConfig.IsDependentOperation)
            {
                this.UpdateComponentsDependencies();

                if (!CheckIfVssOperationIsNeeded())
                {
                    try
                    {
                        // Passes every selected component. ReportServiceApplicationBackupStatus
                        // later casts each one to VssAppServiceNonWriterComponent in its foreach,
                        // so this path expects only service application components to be selected.
                        BackupSelectedApplicationServices(this.OperationConfig.Components.Where(c => c.Selected).ToList(), backupConfig.BackupSetDirectory);
                    }
                    finally
                    {
                        string message;
                        // Runs whether or not the service application backup threw. A failed temp
                        // folder delete is only logged, so an exception from the try still
                        // propagates unchanged.
                        CopyEngine.Stop();
                        if (!string.IsNullOrEmpty(ServiceApplicationTempDir))
                        {
                            try
                            {
                                Melretro.IO.File.Helpers.DeleteDirectory(ServiceApplicationTempDir, true);
                            }
                            catch (Exception error)
                            {
                                message = string.Format("Unable to delete temp folder '{0}'.", ServiceApplicationTempDir);
                                Logger.Instance.Warn(message, error);
                            }
                        }
                    }

                    // Returning here means no VSS session, snapshot or XML documents are created
                    // for this run.
                    return;
                }
            }

            if (OperationConfig.IsDependentOperation)
            {
                ExecuteVssBackup();
            }
            else
            {
                // If the cache manager is idle, or frees the handle within VssGetComponentsTimeout
                // seconds, the handle is reset so others wait on this backup. On a timeout the
                // handle is not reset, but the backup still runs and the finally still sets it.
                var waitBackupTimeOut = TimeSpan.FromSeconds(VssGetComponentsTimeout);
                if (!VssCacheManager.Instance.IsBusy || VssCacheManager.Instance.BackupWaitHandle.WaitOne(waitBackupTimeOut))
                {
                    VssCacheManager.Instance.BackupWaitHandle.Reset();
                }

                try
                {
                    ExecuteVssBackup();
                }
                finally
                {
                    // Sets the handle whether ExecuteVssBackup succeeded or threw, releasing
                    // anyone waiting on it.
                    VssCacheManager.Instance.BackupWaitHandle.Set();
                }
            }
        }

        /// <summary>
        /// Runs the VSS sequence in order. It initializes the session, expands and selects
        /// components, and gathers volumes. Under WriterLock it builds the snapshot set, prepares,
        /// sends remote configs, optionally starts the farm configuration thread, snapshots and
        /// records LSNs. It then exposes the snapshots, sizes and copies the files, and unexposes
        /// them. After the lock it waits for remote operations, writes the XML documents and
        /// completes the backup. On any exception it unexposes, aborts the VSS backup and rethrows.
        /// </summary>
        private void ExecuteVssBackup()
        {
            // The components object is disposed when the using ends, after the finally below has
            // freed writer metadata and stopped the copy engine.
            using (var vssBackup = VssImplementation.Instance.CreateVssBackupComponents())
            {
                // Declared outside the try so the catch can abort the farm thread, skip a second
                // unexpose and delete the snapshot set by ID.
                Thread vssFarmConfigThread = null;
                bool shadowCopiesUnexposed = false;                
                var shadowSetId = Guid.Empty;
                try
                {
                    // A null document starts a fresh backup session rather than loading a saved
                    // backup components document.
                    vssBackup.InitializeForBackup(null);
                    vssBackup.SetContext(VssSnapshotContext.AppRollback);

                    // Arguments are select components, bootable system state, VSS type and partial
                    // file support. Differential maps to VSS Differential with partial files
                    // enabled, Full maps to Full, and UndetectableFull maps to Copy. Any other
                    // CurrentBackupType leaves SetBackupState uncalled.
                    if (CurrentBackupType == VssBackupType.Differential)
                    {
                        vssBackup.SetBackupState(true, false, AlphaVssBackupType.Differential, true);
                    }
                    else if (CurrentBackupType == VssBackupType.Full)
                    {
                        vssBackup.SetBackupState(true, false, AlphaVssBackupType.Full, false);
                    }
                    else if (CurrentBackupType == VssBackupType.UndetectableFull)
                    {
                        vssBackup.SetBackupState(true, false, AlphaVssBackupType.Copy, false);
                    }

                    var updatedComponents = new List<VssComponent>();

                    var servicesComponentsSelected = new List<VssComponent>();

                    // Components of any other category pass through unchanged, selected or not. A
                    // selected service application is replaced by its database and child
                    // components, each marked selected and mapped back to the parent by name. An
                    // unselected service application, or one that is not a
                    // VssAppServiceNonWriterComponent, is dropped.
                    foreach (VssComponent component in this.backupConfig.Components)
                    {
                        if (component.Category != VssComponentCategory.ApplicationService)
                        {
                            updatedComponents.Add(component);
                            continue;
                        }

                        var serviceApplicationNonWriterComponent = component as VssAppServiceNonWriterComponent;

                        // if the service application is not selected move on
                        if (serviceApplicationNonWriterComponent == null || !serviceApplicationNonWriterComponent.Selected)
                            continue;

                        servicesComponentsSelected.Add(serviceApplicationNonWriterComponent);

                        foreach (var child in serviceApplicationNonWriterComponent.DatabaseComponent)
                        {
                            child.Selected = true;
                            updatedComponents.Add(child);
                            // The map's comparer ignores case, so if two service applications list
                            // a child with the same name, the one processed later owns it.
                            // AddComponentToBackupSetMetadataList uses this map to regroup
                            // children under their parent.
                            m_ServiceApplicationDependencyMap[child.Name] = serviceApplicationNonWriterComponent;
                        }
                        foreach (var child in serviceApplicationNonWriterComponent.ChildComponents)
                        {
                            child.Selected = true;
                            updatedComponents.Add(child);
                            m_ServiceApplicationDependencyMap[child.Name] = serviceApplicationNonWriterComponent;
                        }
                    }

                    // The expanded list replaces the config's components. The parent service
                    // application objects leave it and survive only in servicesComponentsSelected
                    // and m_ServiceApplicationDependencyMap.
                    backupConfig.Components.Clear();
                    foreach (var component in updatedComponents)
                    {
                        backupConfig.Components.Add(component);
                    }

                    // Gathers metadata only for the writers that the component list and remote
                    // dependencies need. DoesWriterMetadataExist and FindWMComponent below see
                    // only those writers.
                    VssUtility.GatherWriterMetadata(vssBackup, VssComponentHelper.GetEnabledWriters(backupConfig.Components, backupConfig.RemoteDependencies));

                    // Needs the expanded list, so the children of selected service applications
                    // count toward full farm and search restore eligibility.
                    CheckSelectedComponents();

                    // Only selected components with last full backup data whose to-do type equals
                    // CurrentBackupType are handled. In a Full run, a component whose to-do type
                    // is Differential is skipped entirely, including its escalation message.
                    foreach (var component in backupConfig.Components)
                    {
                        if (!component.Selected || component.LastFullBackupConfig == null || component.LastFullBackupConfig.VssBackupTypeToDo != CurrentBackupType)
                            continue;

                        var vssWriterComponent = component as VssWriterComponent;
                        if (vssWriterComponent != null)
                        {
                            // A component with a remote dependency is only registered in the
                            // per-server remote config and is not added to
                            // LocalSelectedComponents. Its files are copied by the remote server's
                            // own operation.
                            if (VssComponentHelper.ComponentHasRemoteDependency(vssWriterComponent))
                            {
                                SelectRemoteVssComponent(vssBackup, vssWriterComponent);
                            }
                            else
                            {
                                string newLogicalPath = null;

                                // Without the writer's metadata document, FindWMComponent could
                                // not locate the component. The component is skipped with a
                                // specific warning for the search writers and only a debug log for
                                // other writers.
                                if (!VssComponentHelper.DoesWriterMetadataExist(vssBackup, vssWriterComponent.WriterId))
                                {
                                    Logger.Instance.Debug(
                                        string.Format("Not selecting component {0} ({1}) with writer ID {2} on server {3} for backup because the writer metadata document does not exist on this server. This component will not be part of the backup set.",
                                                      vssWriterComponent.Name, vssWriterComponent.Description, vssWriterComponent.WriterId, Environment.MachineName));

                                    if (vssWriterComponent.WriterId.Equals(SharedConstants.WriterIdOSearch14Writer)
                                        || vssWriterComponent.WriterId.Equals(SharedConstants.WriterIdOSearch15Writer))
                                    {
                                        this.OperationMessages.Add(new OperationMessage(OperationMessageCode._1210108, ErrorMessages._1210108, OperationMessageLevel.Warning));
                                        Logger.Instance.Warn(ErrorMessages._1210108);
                                    }
                                    else if (vssWriterComponent.WriterId.Equals(SharedConstants.WriterIdSPSearch4Writer))
                                    {
                                        this.OperationMessages.Add(new OperationMessage(OperationMessageCode._1210109, ErrorMessages._1210109, OperationMessageLevel.Warning));
                                        Logger.Instance.Warn(ErrorMessages._1210109);
                                    }

                                    continue;
                                }

                                // When the writer metadata lacks this name and logical path,
                                // DoesComponentExistOnLastVssComponentsList checks the cache. On a
                                // hit it rewrites vssWriterComponent.LogicalPath to the cached
                                // path, and selection continues with that path.
                                if (!VssComponentHelper.DoesWMComponentExist(vssBackup, vssWriterComponent.WriterId, vssWriterComponent.Name, vssWriterComponent.LogicalPath)
                                    && !this.DoesComponentExistOnLastVssComponentsList(vssWriterComponent))
                                {
                                    string message;
                                    // before returning an error, we are goind to check if any the .WSS files is coming with some different logical path
                                    var containsVssWmComponent = false;                                    
                                    var cachedComponent = this.lastVssComponents.FirstOrDefault(comp => comp.Name.Equals(vssWriterComponent.Name, StringComparison.CurrentCultureIgnoreCase)
                                                                                                    && comp.ServerName.Equals(vssWriterComponent.ServerName, StringComparison.CurrentCultureIgnoreCase));

                                    Logger.Instance.Verbose(string.Format("Verifying if exists any component with the name '{0}' on the server '{1}'", vssWriterComponent.Name, vssWriterComponent.ServerName));                                    
                                    foreach (VssComponent comp in lastVssComponents.Where(comp => comp.Name.Equals(vssWriterComponent.Name, StringComparison.CurrentCultureIgnoreCase)))
                                    {
                                        var writerComp = comp as VssWriterComponent;
                                        if (writerComp != null)
                                        {
                                            Logger.Instance.Verbose(string.Format("Component server name: '{0}' - Logical Path: '{1}'", writerComp.ServerName, writerComp.LogicalPath));
                                        }
                                        else
                                        {
                                            Logger.Instance.Verbose(string.Format("Component server name: '{0}'", vssWriterComponent.ServerName));
                                        }
                                    }

                                    var writerComponent = cachedComponent as VssWriterComponent;
                                    if (writerComponent != null)
                                    {
                                        newLogicalPath = writerComponent.LogicalPath;
                                        if (!string.IsNullOrEmpty(newLogicalPath))
                                        {
                                            message = string.Format(ErrorMessages._1320114, vssWriterComponent.Name, vssWriterComponent.ServerName,
                                                                                    vssWriterComponent.LogicalPath, newLogicalPath);
                                            OperationMessages.Add(new OperationMessage(OperationMessageCode.Default, message));
                                            containsVssWmComponent = true;
                                        }
                                    }
                                    // No alternative logical path was found, so the component gets
                                    // the warning and is left out of the snapshot, the copy and
                                    // the metadata.
                                    if (!containsVssWmComponent)
                                    {
                                        message = string.Format(ErrorMessages._1210110, vssWriterComponent.Name, vssWriterComponent.Description,
                                                                                  vssWriterComponent.WriterId, Environment.MachineName);
                                        OperationMessages.Add(new OperationMessage(OperationMessageCode._1210110, message, OperationMessageLevel.Warning));
                                        Logger.Instance.Warn(message);
                                        continue;
                                    }
                                }

                                // With newLogicalPath null, the component's LogicalPath is used,
                                // which may already be the cached path written by the existence
                                // check. The other branch also stores the new path on the
                                // component, so later FindWMComponent calls with LogicalPath match
                                // what was added to VSS.
                                if (newLogicalPath == null)
                                {
                                    // The stamp comes from the last full backup and is applied
                                    // only when both the config and the current run are
                                    // differential and the stamp is not empty.
                                    SelectVssComponent(vssBackup, vssWriterComponent.WriterId, vssWriterComponent.Name, vssWriterComponent.LogicalPath, component.LastFullBackupConfig.BackupStamp);
                                }
                                else
                                {
                                    SelectVssComponent(vssBackup, vssWriterComponent.WriterId, vssWriterComponent.Name, newLogicalPath, component.LastFullBackupConfig.BackupStamp);
                                    vssWriterComponent.LogicalPath = newLogicalPath;
                                }

                                // A third-party component is rebuilt from the writer metadata as a
                                // Database component, keeping its category and last full data and
                                // flagged as third-party. The rebuilt object, not the config
                                // object, goes into LocalSelectedComponents and is what the copy
                                // loop reads.
                                if (vssWriterComponent.IsThirdParty)
                                {
                                    Guid writerInstanceId;
                                    using (var vssWMComponent = VssComponentHelper.FindWMComponent(vssBackup, vssWriterComponent.WriterId, vssWriterComponent.Name, vssWriterComponent.LogicalPath, out writerInstanceId))
                                    {
                                        var thirdPartyComponent = VssComponentHelper.BuildVssWriterComponent(vssWriterComponent.WriterId, vssWMComponent, vssWriterComponent.Name, vssWriterComponent.ServerName, VssComponentType.Database);
                                        thirdPartyComponent.Category = vssWriterComponent.Category;
                                        thirdPartyComponent.IsThirdParty = true;
                                        thirdPartyComponent.LastFullBackupConfig = vssWriterComponent.LastFullBackupConfig;
                                        LocalSelectedComponents.Add(thirdPartyComponent);
                                    }
                                }
                                else
                                {
                                    // LocalSelectedComponents feeds size calculation, subdirectory
                                    // assignment, copying and the LSN lookup, and each of those
                                    // steps reads only this list.
                                    LocalSelectedComponents.Add(vssWriterComponent);
                                }
                            }
                        }

                        // Tested separately from the writer cast. A remote non-writer component is
                        // only registered for its server; a local one adds the volumes of its
                        // files and joins the local list.
                        var vssNonWriterComponent = component as VssNonWriterComponent;
                        if (vssNonWriterComponent != null)
                        {
                            if (VssComponentHelper.ComponentHasRemoteDependency(vssNonWriterComponent))
                            {
                                SelectRemoteVssComponent(vssNonWriterComponent);
                            }
                            else
                            {
                                SelectVssComponent(vssNonWriterComponent);
                                LocalSelectedComponents.Add(vssNonWriterComponent);
                            }
                        }

                        // Every component that reached this point gets its last full backup's
                        // escalation message added to the operation messages, unless there is no
                        // escalation data or the reason is NoEscalation.
                        var escalationInfo = component.LastFullBackupConfig.BackupEscalationData;
                        var escalationMessage = escalationInfo != null && escalationInfo.EscalationReason != BackupEscalationReason.NoEscalation
                                                    ? escalationInfo.EscalationReasonMessage
                                                    : string.Empty;

                        if (!string.IsNullOrEmpty(escalationMessage))
                        {
                            OperationMessages.Add(new OperationMessage(OperationMessageCode.Default, escalationMessage));
                        }
                    }

                    // In a dependent operation, the dependencies sent by the originating server
                    // are selected here. Writer dependencies go through this server's writer
                    // metadata; non-writer ones are rebuilt by name and server.
                    if (backupConfig.IsDependentOperation)
                    {
                        foreach (var vssComponentDependency in backupConfig.RemoteDependencies)
                        {
                            var currentDependency = vssComponentDependency as VssWriterComponentDependency;
                            if (currentDependency != null)
                            {
                                ProcessRemoteOperationDependencies(vssBackup, currentDependency);
                            }

                            var currentNonWriterDependency = vssComponentDependency as VssNonWriterComponentDependency;
                            if (currentNonWriterDependency != null)
                            {
                                ProcessRemoteOperationDependencies(currentNonWriterDependency);
                            }
                        }
                    }

                    // Nothing local needs a volume. Such a run is allowed only if it has remote
                    // configs, is a dependent operation, has only this machine's certificate store
                    // component, or has selected service applications; otherwise it throws. In the
                    // allowed cases the first logical drive that VSS supports is snapshotted so
                    // the VSS sequence below still has a volume. For drives C:\ and D:\, with C:\
                    // supported, only C:\ is added.
                    if (volumesToSnapshot.Count == 0)
                    {
                        if (RemoteOperationConfigs.Count == 0 && !backupConfig.IsDependentOperation
                            && !(LocalSelectedComponents.Count == 1 && LocalSelectedComponents[0].Name.Equals(String.Format("Certificate_Store_{0}", Environment.MachineName.ToUpper())))
                            && (servicesComponentsSelected.Count <= 0))
                        {
                            throw new PBException(ErrorMessages._1210003);
                        }

                        var volumes = Environment.GetLogicalDrives();
                        if (volumes.Length == 0)
                        {
                            throw new PBException(ErrorMessages._1210004);
                        }

                        foreach (var volume in volumes)
                        {
                            if (vssBackup.IsVolumeSupported(volume))
                            {
                                Logger.Instance.Debug(string.Format("No local components are selected for backup; arbitrarily selecting volume {0} for snapshot", volume));
                                volumesToSnapshot.Add(volume);
                                break;
                            }
                        }
                    }

                    // Everything from StartSnapshotSet to unexposing runs under the process-wide
                    // WriterLock.
                    lock (WriterLock)
                    {
                        // Kept in the outer variable so UnexposeShadowCopies can delete the
                        // snapshot set on both the normal and the failure path.
                        shadowSetId = vssBackup.StartSnapshotSet();
                        Guid defaultProviderId = DetermineDefaultVssProviderId(vssBackup);

                        // Deduplicates by volume GUID name, not by mount path. If E:\ and
                        // C:\Mounts\E\ are the same volume, one snapshot is taken and both paths
                        // are recorded under its ID for exposing.
                        var addedVolumeNames = new List<string>();
                        IDictionary<string, Guid> snapshottedVolumes = new Dictionary<string, Guid>();

                        foreach (var volume in volumesToSnapshot)
                        {
                            string volumeName = Melretro.IO.File.Helpers.GetVolumeNameForVolumeMountPoint(volume);

                            if (addedVolumeNames.Contains(volumeName))
                            {
                                if (snapshottedVolumes.ContainsKey(volumeName))
                                    AddExposedVolume(snapshottedVolumes[volumeName], volume);
                            }
                            else
                            {
                                addedVolumeNames.Add(volumeName);
                                Logger.Instance.Debug(string.Format("Adding volume {0} ({1}) to snapshot set...", volume, volumeName));

                                // A per-volume override from the service's provider config wins
                                // over the default provider. The lookup key is the volume string
                                // exactly as stored in volumesToSnapshot.
                                Guid providerId = GetProviderId(defaultProviderId, volume);

                                // add the volume; it returns the ID of the snapshot taken of it
                                Guid snapshotId = vssBackup.AddToSnapshotSet(volumeName, providerId);
                                AddExposedVolume(snapshotId, volume);
                                snapshottedVolumes[volumeName] = snapshotId;
                            }
                        }

                        // PrepareForBackup must follow the last AddToSnapshotSet and precede
                        // DoSnapshotSet, and writer status is checked after each of these VSS
                        // steps.
                        VssUtility.PrepareForBackup(vssBackup);
                        VssUtility.GatherWriterStatus(vssBackup);

                        // Remote operation configs collected during selection are handed off here,
                        // inside the lock and before DoSnapshotSet.
                        // WaitForRemoteOperationsToComplete waits for them after the lock is
                        // released.
                        SendRemoteOperationConfigs(backupConfig);

                        // Farm configuration is handled only by the originating operation. Offline
                        // database warnings are raised only when the backup set is full farm
                        // restore eligible, and the thread is started only when the service config
                        // enables it.
                        if (backupConfig.BackupFarmConfiguration && !backupConfig.IsDependentOperation)
                        {
                            var protectionProvider = SPProtectionProviderManager.GetProtectionProvider(SPProtectionProviderType.LocalSPInVSS);

                            if (BackupSetMetadata.FullFarmRestoreEligible)
                            {
                                IList<LivePBDatabase> offLineDatabases = protectionProvider.GetOfflineDatabases();
                                if (offLineDatabases.Count > 0)
                                {
                                    StringBuilder errorMessage = new StringBuilder();
                                    errorMessage.AppendLine(ErrorMessages._1210113);
                                    foreach (LivePBDatabase db in offLineDatabases)
                                    {
                                        errorMessage.AppendLine(string.Format("Server: {0}, Database: {1}", db.Server.Name, db.Name));
                                    }
                                    Logger.Instance.Warn(errorMessage.ToString());
                                    OperationMessages.Add(new OperationMessage(OperationMessageCode._1210113, errorMessage.ToString(), OperationMessageLevel.Warning));
                                }
                            }

                            if (BackupServer.Instance.ServiceConfig.BackupFarmConfig)
                            {
                                // Runs alongside the snapshot and copy. After BackupComplete it is
                                // asked to stop and waited for; on failure the catch aborts it.
                                vssFarmConfigThread = new Thread(farmConfigBackup.WriteFarmConfigurationData);
                                vssFarmConfigThread.Name = "Farm Configuration Main Thread";
                                vssFarmConfigThread.Start();
                                farmConfigBackupStarted = true;
                            }
                        }

                        // Writer status is checked again after the snapshot so writer failures
                        // during the freeze and thaw surface before any files are copied.
                        VssUtility.DoSnapshotSet(vssBackup);

                        VssUtility.GatherWriterStatus(vssBackup);

                        // LSNs are read after the snapshot exists. Each database gets one entry in
                        // DifferentialBaseLsnInfos for its instance and name.
                        GetDifferentialBaseLsns();

                        var copyStopWatch = new Stopwatch();
                        copyStopWatch.Start();

                        try
                        {
                            // Each snapshot is exposed once under a new numbered temporary folder.
                            // Every mount path that shares that snapshot maps to the same folder,
                            // with the key upper-cased to match RetrieveVolumePath's output.
                            foreach (var snapshotVolume in snapshotVolumes)
                            {
                                Guid currentVolumeSnapshotId = snapshotVolume.Key;
                                List<string> volumesInSnapshot = snapshotVolume.Value;
                                var volumeMountPath = GenerateVolumeMountPath();
                                vssBackup.ExposeSnapshot(currentVolumeSnapshotId, null, VssVolumeSnapshotAttributes.ExposedLocally, volumeMountPath);

                                foreach (string currentVolumeName in volumesInSnapshot)
                                {
                                    // Add throws if two snapshots listed the same mount path,
                                    // which would stop the copy phase.
                                    exposedSnapshotVolumes.Add(currentVolumeName.ToUpper(), volumeMountPath);
                                    Logger.Instance.Debug(string.Format("Snapshot volume {0} exposed as path {1}", currentVolumeName, volumeMountPath));
                                }
                            }

                            // Must run before copying. Besides sizes it fills each non-writer
                            // component's FileLastWriteTimes and the changed-file map that the
                            // differential copy of non-writer components reads.
                            CalculateAllComponentFileMetadata(vssBackup);

                            // Subdirectory names must be assigned before copying, because both
                            // copy methods read ComponentBackupSubdirectory.
                            CreateComponentBackupSubdirectories();

                            // Creates a folder named after this machine in the backup set;
                            // component roots are built from the same machine name.
                            string backupSetServerDirPath = Path.Combine(backupConfig.BackupSetDirectory, Environment.MachineName);
                            StorageSession.CreateDirectory(backupSetServerDirPath);

                            // Dependencies of each writer component are copied recursively inside
                            // CopyFilesForComponent, and the whole component is marked failed if
                            // one of them fails.
                            foreach (var component in LocalSelectedWriterComponents)
                            {
                                CopyFilesForComponent(vssBackup, component.WriterId, component.Name, component.LogicalPath, component.IsThirdParty, component.LastFullBackupConfig);
                            }

                            foreach (var component in LocalSelectedNonWriterComponents)
                            {
                                CopyFilesForComponent(component);
                            }

                            // Service applications are copied only when the configured type is not
                            // Differential, so a differential run never refreshes the
                            // ApplicationServices folder.
                            if (backupConfig.BackupType != VssBackupType.Differential)
                            {
                                BackupSelectedApplicationServices(servicesComponentsSelected, this.backupConfig.BackupSetDirectory);
                            }
                        }
                        finally
                        {
                            // Unexposing sits in a finally so the snapshot folders and the
                            // snapshot set are removed even when copying throws. The flag stops
                            // the outer catch from doing it a second time.
                            UnexposeShadowCopies(vssBackup, shadowSetId);
                            shadowCopiesUnexposed = true; // from unexpose
                        }

                        copyStopWatch.Stop();

                        if (LocalSelectedComponents.Count > 0)
                        {
                            Logger.Instance.Debug(string.Format("Copy files elapsed time: {0:0.000} ms", copyStopWatch.Elapsed.TotalSeconds));
                        }
                    }

                    // Runs after WriterLock is released, so another engine can snapshot while this
                    // one waits for remote servers.
                    WaitForRemoteOperationsToComplete(vssBackup);

                    // Throws if no local, remote or service application component made it into the
                    // metadata, so a backup set with nothing in it is never completed.
                    if (BackupSetMetadata.VssComponents.Count == 0)
                    {
                        throw new PBException(ErrorMessages._1210005);
                    }

                    // Saved after every SetBackupSucceeded call, so the backup components document
                    // records each component's outcome. The document is stored before
                    // BackupComplete tells the writers the backup ended.
                    WriteXmlDocuments(vssBackup);
                    Logger.Instance.Verbose("Completing the vss backup.");
                    vssBackup.BackupComplete();
                    VssUtility.GatherWriterStatus(vssBackup);

                    // The originating operation asks the farm configuration backup to stop and
                    // re-checks Stopped. While the thread was started it sleeps one minute per
                    // check, up to 30 checks. If the thread was never started, or after the 30th
                    // sleep, it calls SetStopped and re-checks.
                    if (!backupConfig.IsDependentOperation)
                    {
                        Logger.Instance.Verbose("Stopping the farm configuration backup");
                        farmConfigBackup.Stop();
                        var count = 0;
                        while (!farmConfigBackup.Stopped)
                        {
                            if (farmConfigBackupStarted && count < 30) //count  max 30 minutes
                            {
                                Logger.Instance.Verbose("Farm configuration backup was not finished. Sleeping 1 minute.");
                                Thread.Sleep(60000);
                                count = count + 1;
                            }
                            else
                            {
                                Logger.Instance.Verbose("Stopping the farm config backup thread manually.");
                                farmConfigBackup.SetStopped();
                            }
                        }
                    }
                }
                catch
                {
                    // The catch unexposes if the finally inside the lock did not, aborts the VSS
                    // backup and ignores any abort error, then aborts the farm thread. The
                    // original exception is rethrown.
                    if (!shadowCopiesUnexposed)
                    {
                        UnexposeShadowCopies(vssBackup, shadowSetId);
                    }

                    try
                    {
                        Logger.Instance.Verbose("Aborting the vss backup operation");
                        vssBackup.AbortBackup();
                    }
                    catch { }

                    // Kill thread if not complete
                    if (vssFarmConfigThread != null)
                    {
                        // Thread.Abort raises a ThreadAbortException inside
                        // WriteFarmConfigurationData.
                        vssFarmConfigThread.Abort();
                    }
                    throw;
                }
                finally
                {
                    try
                    {
                        Logger.Instance.Verbose("FreeWriterMetadata()");
                        // Errors freeing writer metadata are ignored so the copy engine is still
                        // stopped and the original exception, if any, is not replaced.
                        vssBackup.FreeWriterMetadata();
                    }
                    catch { }

                    Logger.Instance.Verbose("Copy engine: stopping.");
                    CopyEngine.Stop();
                    Logger.Instance.Verbose("Copy engine: stopped.");
                }
            }
        }

        /// <summary>
        /// Replaces lastVssComponents with the cache manager's list. On failure it logs and keeps
        /// the previous list, which DoesComponentExistOnLastVssComponentsList and
        /// UpdateComponentsDependencies then use.
        /// </summary>
        private void UpdateActualVssComponentsAvailable()
        {
            try
            {
                this.lastVssComponents = VssCacheManager.Instance.GetVssComponents();
            }
            catch (Exception error)
            {
                Logger.Instance.Warn("A problem occurred retrieving the list of VssComponents.", error);
            }
        }

        /// <summary>
        /// For a component found in the cache, the component's LogicalPath is overwritten with the
        /// cached one, so callers that go on to select it use the cached path. Returns false for a
        /// null component or a null cache list.
        /// </summary>
        private bool DoesComponentExistOnLastVssComponentsList(VssComponent componentOriginal)
        {
            var componentListContainsComponent = false;
            if (componentOriginal != null && this.lastVssComponents != null)
            {
                var logicalPath = componentOriginal is VssWriterComponent ? (componentOriginal as VssWriterComponent).LogicalPath : null;
                string newLogicalPath;
                if (this.DoesComponentExistOnLastVssComponentsList(componentOriginal.Name, componentOriginal.ServerName, logicalPath, out newLogicalPath))
                {
                    (componentOriginal as VssWriterComponent).LogicalPath = newLogicalPath;
                    componentListContainsComponent = true;
                }
            }

            return componentListContainsComponent;
        }

        /// <summary>
        /// Same as the component overload, for a dependency received from another server. A hit
        /// rewrites the dependency's LogicalPath before ProcessRemoteOperationDependencies selects
        /// it.
        /// </summary>
        private bool DoesComponentExistOnLastVssComponentsList(VssComponentDependency componentOriginal)
        {
            var componentListContainsComponent = false;
            if (componentOriginal != null && this.lastVssComponents != null)
            {
                var logicalPath = componentOriginal is VssWriterComponentDependency ? (componentOriginal as VssWriterComponentDependency).LogicalPath : null;
                string newLogicalPath;
                if (this.DoesComponentExistOnLastVssComponentsList(componentOriginal.Name, componentOriginal.ServerName, logicalPath, out newLogicalPath))
                {
                    (componentOriginal as VssWriterComponentDependency).LogicalPath = newLogicalPath;
                    componentListContainsComponent = true;
                }
            }

            return componentListContainsComponent;
        }

        /// <summary>
        /// Finds the first cached component with the same name and server, ignoring case. The
        /// result is true only if that entry is a VssWriterComponent, whose logical path is
        /// returned even when it is null or empty. For example, a cached SQL writer component with
        /// the same name on the same server but a different logical path returns true with that
        /// path. The _1320114 message is added only when the path is not empty.
        /// </summary>
        private bool DoesComponentExistOnLastVssComponentsList(string componentName, string serverName, string logicalPath, out string newLogicalPath)
        {
            var response = false;
            newLogicalPath = null;
            
            // before returning an error, we are goind to check if any the .WSS files is coming with some different logical path
            var cachedComponent = this.lastVssComponents.FirstOrDefault(comp => comp.Name.Equals(componentName, StringComparison.CurrentCultureIgnoreCase)
                                                                            && comp.ServerName.Equals(serverName, StringComparison.CurrentCultureIgnoreCase));
            Logger.Instance.Verbose(string.Format("Verifying if exists any component with the name '{0}' on the server '{1}'", componentName, serverName));
            // Logs every cached component with this name on any server, to show in verbose logs
            // why the name and server match did or did not hit.
            foreach (VssComponent comp in lastVssComponents.Where(comp => comp.Name.Equals(componentName, StringComparison.CurrentCultureIgnoreCase)))
            {
                var writerComp = comp as VssWriterComponent;
                if (writerComp != null)
                {
                    Logger.Instance.Verbose(string.Format("Component server name: '{0}' - Logical Path: '{1}'", writerComp.ServerName, writerComp.LogicalPath));
                }
                else
                {
                    Logger.Instance.Verbose(string.Format("Component server name: '{0}'", comp.ServerName));
                }
            }

            var writerComponent = cachedComponent as VssWriterComponent;
            if (writerComponent != null)
            {
                newLogicalPath = writerComponent.LogicalPath;
                if (!string.IsNullOrEmpty(newLogicalPath))
                {
                    var message = string.Format(ErrorMessages._1320114, componentName, serverName, logicalPath, newLogicalPath);
                    OperationMessages.Add(new OperationMessage(OperationMessageCode.Default, message));
                }

                response = true;
            }

            return response;
        }

        /// <summary>
        /// Returns the configured provider for this exact volume string, or the default provider
        /// when the volume has no entry.
        /// </summary>
        private Guid GetProviderId(Guid defaultId, string volume)
        {
            var providersConfig = VssSPProtectionProvider.ProviderConfig.ServiceConfig.VssProvidersConfig;
            Guid providerId;
            return providersConfig.TryGetValue(volume, out providerId) ? providerId : defaultId;
        }

        /// <summary>
        /// When any per-volume provider config exists, DefaultSystemProvider is returned without
        /// querying VSS. Otherwise the system providers are queried: DefaultSystemProvider is
        /// preferred if present, else the first one, and none at all throws.
        /// </summary>
        private Guid DetermineDefaultVssProviderId(IVssBackupComponents vssBackup)
        {
            if (VssSPProtectionProvider.ProviderConfig.ServiceConfig.VssProvidersConfig.Any())
            {
                Logger.Instance.Info(LocalizedStrings.Using_ProviderIds_From_Config);
                return SharedConstants.DefaultSystemProvider;
            }
            else
            {
                // QueryProviders runs once here, but the Where and Select are deferred and re-run
                // on the result for the log loop, Any, Contains and First.
                var availableSystemProviderIds = vssBackup.QueryProviders().Where(provider => provider.ProviderType == VssProviderType.System)
                                                   .Select(p => p.ProviderId);

                Logger.Instance.Verbose("The Provider List");
                foreach (var guid in availableSystemProviderIds)
                {
                   Logger.Instance.Verbose(guid.ToString());
                }
                Logger.Instance.Verbose("End of the Provider List");

                if (!availableSystemProviderIds.Any())
                {
                    throw new PBException(LocalizedStrings.System_Provider_Not_Found);
                }

                // obtain the is of the default system provider (or first one available)
                if (availableSystemProviderIds.Contains(SharedConstants.DefaultSystemProvider))
                {
                    Logger.Instance.Info(string.Format(LocalizedStrings.Using_Default_Provider, SharedConstants.DefaultSystemProvider));
                    return SharedConstants.DefaultSystemProvider;
                }
                else
                {
                    Logger.Instance.Info(string.Format(LocalizedStrings.Using_First_System_Provider, availableSystemProviderIds.First()));
                    return availableSystemProviderIds.First();
                }
            }
        }

        /// <summary>
        /// Runs only for an originating operation. It asks the protection provider to back up the
        /// named service applications into a temporary folder. On Success or AllWarning it copies
        /// that folder into the ApplicationServices subfolder of the backup set, then reports per
        /// component. If the provider cannot be obtained, it logs and returns before any temporary
        /// folder is made.
        /// </summary>
        private void BackupSelectedApplicationServices(List<VssComponent> servicesComponentsSelected, String backupSetDirectory)
        {
            if (OperationConfig.IsDependentOperation)
            {
                return;
            }

            //Get the list of selected service application to back up.
            var serviceApplicationsList = servicesComponentsSelected.Where(c => c is VssAppServiceNonWriterComponent).Select(p => p.Name).ToList();

            ISPProtectionProvider protectionProvider;
            SPRequestResult result;
            try
            {
                protectionProvider = SPProtectionProviderManager.GetProtectionProvider(SPProtectionProviderType.LocalSPInVSS);
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn(LocalizedStrings.Unexpected_VssRequest_RestoreServiceApp, ex);
                return;
            }

            // Kept in a property so Backup's finally or UnexposeShadowCopies can delete the
            // temporary folder afterwards.
            ServiceApplicationTempDir = VssBackupSetHelper.GetServiceApplicationTempFolder();

            result = protectionProvider.BackupServiceApplication(ServiceApplicationTempDir, serviceApplicationsList);

            if (result.Status == RequestStatus.AllWarning || result.Status == RequestStatus.Success)
            {
                // Guid.Empty as the writer ID marks these as non-writer files in the file headers.
                // The temporary folder is copied as it is, not through a snapshot.
                RecursiveCopyFilesForComponent(Guid.Empty, "ApplicationServices", ServiceApplicationTempDir, Path.Combine(backupSetDirectory, "ApplicationServices"));
            }

            // The same pattern follows each batch of copies in this class: the copy engine is
            // reset only when it is not waiting for destination files to close.
            if (!CopyEngine.WaitForDestinationFileClose)
            {
                CopyEngine.Reset();
            }

            ReportServiceApplicationBackupStatus(result, servicesComponentsSelected);
        }

        /// <summary>
        /// A service application is added to the metadata here only if the provider did not report
        /// it failed and it has no database or child components. A service application with
        /// children reaches the metadata through AddComponentToBackupSetMetadataList when one of
        /// its children is copied successfully. The foreach casts every item, so each must be a
        /// VssAppServiceNonWriterComponent.
        /// </summary>
        private void ReportServiceApplicationBackupStatus(SPRequestResult spResult, List<VssComponent> servicesComponentsSelected)
        {
            var failedComponents = spResult.FailedComponents;
            foreach (VssAppServiceNonWriterComponent serviceComponent in servicesComponentsSelected)
            {
                if (!failedComponents.ContainsKey(serviceComponent.Name) && !serviceComponent.DatabaseComponent.Any() && !serviceComponent.ChildComponents.Any())
                {
                    BackupSetMetadata.VssComponents.Add(serviceComponent);
                }
            }
            ReportBackupRestoreErrors(failedComponents.Values);
        }

        /// <summary>
        /// Stops the copy engine before removing the exposed paths. Each cleanup step catches and
        /// logs its own errors, so one failure does not stop the rest. The steps run in order:
        /// unexpose each snapshot, delete each mount folder, delete the service application temp
        /// folder, then delete the snapshot set.
        /// </summary>
        private void UnexposeShadowCopies(IVssBackupComponents vssBackup, Guid shadowSetId)
        {
            if (CopyEngine != null)
            {
                CopyEngine.Stop();
            }

            foreach (var volume in snapshotVolumes)
            {
                try
                {
                    vssBackup.UnexposeSnapshot(volume.Key);
                    foreach (var volumeName in volume.Value)
                    {
                        Logger.Instance.Debug(string.Format("Volume snapshot {0} with path {1} has been unexposed", volume.Key, volumeName));
                    }
                }
                catch (Exception error)
                {
                    foreach (var volumeName in volume.Value)
                    {
                        Logger.Instance.Error(string.Format("Could not unexpose volume snapshot {0} with path {1} because of: {2}", volume.Key, volumeName, error.Message), error);
                    }
                }
            }

            foreach (var exposedVolume in exposedSnapshotVolumes)
            {
                try
                {
                    if (Melretro.IO.File.Helpers.DirectoryExists(exposedVolume.Value))
                    {
                        Melretro.IO.File.Helpers.DeleteDirectory(exposedVolume.Value, true);
                    }
                }
                catch (Exception error)
                {
                    Logger.Instance.Error(string.Format("Could not delete temporary exposed snapshot path {0} because of: {1}", exposedVolume.Value, error.Message), error);
                }
            }

            if (!string.IsNullOrEmpty(ServiceApplicationTempDir))
            {
                try
                {
                    Melretro.IO.File.Helpers.DeleteDirectory(ServiceApplicationTempDir, true);
                }
                catch (Exception error)
                {
                    Logger.Instance.Warn(string.Format("Unable to delete temp folder '{0}'.", ServiceApplicationTempDir), error);
                }
            }

            try
            {
                // The ID is still Guid.Empty when the failure came before StartSnapshotSet, and
                // then there is no set to delete.
                if (shadowSetId != Guid.Empty)
                {
                    vssBackup.DeleteSnapshotSet(shadowSetId, true);

                    Logger.Instance.Debug(string.Format("Snapshot set {0} has been deleted", shadowSetId));
                }
            }
            catch (Exception error)
            {
                Logger.Instance.Error(string.Format("Could not delete snapshot set {0} because of: {1}", shadowSetId, error.Message), error);
            }
        }

        /// <summary>
        /// The set is full farm restore eligible when any selected component is a full farm
        /// component and no SP VSS writer component is left unselected. For example, a selected
        /// full farm component with one unselected SP writer component makes it false. Search
        /// restore eligibility follows the same rule with search components. Both flags are written
        /// to the metadata.
        /// </summary>
        private void CheckSelectedComponents()
        {
            var isFullFarmRestoreEligible = backupConfig.Components.Any(c => c.Selected && VssFarmComponentHelper.IsFullFarmComponent(c));

            BackupSetMetadata.FullFarmRestoreEligible = isFullFarmRestoreEligible;

            if (isFullFarmRestoreEligible)
            {
                var isPartialBackupSet = backupConfig.Components.Any(c => !c.Selected && VssFarmComponentHelper.IsSPVssWriterComponent(c));

                foreach (var component in backupConfig.Components.Where(c => VssFarmComponentHelper.IsSPVssWriterComponent(c)))
                {
                    Logger.Instance.Verbose(String.Format("Name: {0}, Selected: {1} SelectableForBackup: {2}, SelectableForRestore: {3}", component.Name, component.Selected, component.SelectableForBackup, component.SelectableForRestore));
                }

                if (isPartialBackupSet)
                {
                    BackupSetMetadata.FullFarmRestoreEligible = false;
                    Logger.Instance.Verbose("Setting FarmRestoreEligible as false, because one of the SPVssComponents was nout backed up.");
                }
            }

            var isSearchRestoreEligible = backupConfig.Components.Any(c => c.Selected && VssFarmComponentHelper.IsSearchComponent(c));
            BackupSetMetadata.SearchRestoreEligible = isSearchRestoreEligible;
            if (isSearchRestoreEligible)
            {
                var isPartialSearchBackupSet = backupConfig.Components.Any(c => !c.Selected && VssFarmComponentHelper.IsSearchComponent(c));
                if (isPartialSearchBackupSet)
                {
                    BackupSetMetadata.SearchRestoreEligible = false;
                }
            }
        }

        /// <summary>
        /// Locates the component in the writer metadata and adds it to the VSS session using the
        /// metadata's own logical path and name. It sets the previous backup stamp only for a
        /// differential run with a non-empty stamp, and queues the volumes of its files. It then
        /// recurses into every dependency with the same stamp, so a component's dependencies are
        /// always selected with it.
        /// </summary>
        private void SelectVssComponent(IVssBackupComponents vssBackup, Guid writerId, string componentName, string logicalPath, string backupStamp)
        {
            Guid writerInstanceId;
            using (var vssWMComponent = VssComponentHelper.FindWMComponent(vssBackup, writerId, componentName, logicalPath, out writerInstanceId))
            {
                Logger.Instance.Debug(string.Format("Adding component {0} ({1}) with logical path {2} original logical path {3} to VSS backup operation...",
                        vssWMComponent.ComponentName, vssWMComponent.Caption, vssWMComponent.LogicalPath, logicalPath));

                vssBackup.AddComponent(writerInstanceId, writerId, vssWMComponent.Type, vssWMComponent.LogicalPath, vssWMComponent.ComponentName);

                if (backupConfig.BackupType == VssBackupType.Differential && CurrentBackupType == VssBackupType.Differential && !string.IsNullOrEmpty(backupStamp))
                {
                    Logger.Instance.Debug(string.Format("Differential backup of component {0}: last full backup stamp: {1}",
                        vssWMComponent.ComponentName, backupStamp));
                    vssBackup.SetPreviousBackupStamp(writerId, vssWMComponent.Type, vssWMComponent.LogicalPath, vssWMComponent.ComponentName, backupStamp);
                }

                AddVolumesForSnapshot(vssWMComponent.Files);

                foreach (var dependency in vssWMComponent.Dependencies)
                {
                    SelectVssComponent(vssBackup, dependency.WriterId, dependency.ComponentName, dependency.LogicalPath, backupStamp);
                }
            }
        }

        /// <summary>
        /// A non-writer component is not added to the VSS session; only its volumes are queued for
        /// the snapshot.
        /// </summary>
        private void SelectVssComponent(VssNonWriterComponent vssNonWriterComponent)
        {
            AddVolumesForSnapshot(vssNonWriterComponent.Files);
        }

        /// <summary>
        /// Registers a component whose data lives on another server. The server name is compared
        /// case-sensitively with the upper-cased machine name, so SRV1 on machine srv1 throws. An
        /// SP VSS writer component is still added to the local VSS session, so
        /// WaitForRemoteOperationsToComplete can mark its outcome. If it is absent from both the
        /// metadata and the cache, it is skipped with a warning. Each server gets one
        /// VssBackupOperationConfig, created on first use and reused for later components.
        /// </summary>
        private void SelectRemoteVssComponent(IVssBackupComponents vssBackup, VssWriterComponent vssWriterComponent)
        {
            if (vssWriterComponent.ServerName.Equals(Environment.MachineName.ToUpper()))
            {
                throw new PBException(string.Format("Component {0} does not have a remote dependency!", vssWriterComponent.Name));
            }

            if (vssWriterComponent.WriterId.Equals(SharedConstants.WriterIdSPVSSWriter))
            {
                // if the component does not exist, skip it, otherwise the AddComponent method fails
                if (!VssComponentHelper.DoesWMComponentExist(vssBackup, vssWriterComponent.WriterId, vssWriterComponent.Name, vssWriterComponent.LogicalPath)
                    && !this.DoesComponentExistOnLastVssComponentsList(vssWriterComponent))
                {
                    string message;
                    if (vssWriterComponent.Dependencies.Any(dependency => dependency.WriterId.Equals(SharedConstants.WriterIdSQLWriter)))
                    {
                        message = string.Format(ErrorMessages._1210114, vssWriterComponent.Name, vssWriterComponent.WriterId, vssWriterComponent.LogicalPath);
                        OperationMessages.Add(new OperationMessage(OperationMessageCode._1210114, message, OperationMessageLevel.Warning));
                    }
                    else
                    {
                        message = string.Format(ErrorMessages._1210115, vssWriterComponent.Name, vssWriterComponent.WriterId, vssWriterComponent.ServerName);
                        OperationMessages.Add(new OperationMessage(OperationMessageCode._1210115, message, OperationMessageLevel.Warning));
                    }

                    Logger.Instance.Warn(message);
                    return;
                }

                Guid writerInstanceId;
                using (var vssWMComponent = VssComponentHelper.FindWMComponent(vssBackup, vssWriterComponent.WriterId, vssWriterComponent.Name, vssWriterComponent.LogicalPath, out writerInstanceId))
                {
                    Logger.Instance.Debug(string.Format("Adding component {0} ({1}), which has remote dependency on server {2}, to VSS backup operation...",
                        vssWMComponent.ComponentName, vssWMComponent.Caption, vssWriterComponent.ServerName));
                    vssBackup.AddComponent(writerInstanceId, vssWriterComponent.WriterId, vssWMComponent.Type, vssWMComponent.LogicalPath, vssWMComponent.ComponentName);
                }
            }

            VssOperationConfig remoteOperationConfig;

            if (!RemoteOperationConfigs.TryGetValue(vssWriterComponent.ServerName, out remoteOperationConfig))
            {
                remoteOperationConfig = new VssBackupOperationConfig(backupConfig, backupConfig.BackupType, vssWriterComponent.ServerName, backupConfig.BackupSetDirectoryName, backupConfig.LastFullBackupSetId, backupConfig.LastFullBackupSetRoot, backupConfig.LastFullBackupSetDirectoryName);
                RemoteOperationConfigs.Add(vssWriterComponent.ServerName, remoteOperationConfig);
            }

            // Each dependency gets the parent's last full backup data before being queued for the
            // remote server. The foreach cast requires every dependency to be a
            // VssWriterComponentDependency.
            foreach (VssWriterComponentDependency writerDependency in vssWriterComponent.Dependencies)
            {
                writerDependency.LastFullBackupConfig = vssWriterComponent.LastFullBackupConfig;
                remoteOperationConfig.RemoteDependencies.Add(writerDependency);
            }

            IList<VssComponent> remoteComponentDependencies;

            // RemoteOperationComponents must gain an entry for every server added to
            // RemoteOperationConfigs, or WaitForRemoteOperationsToComplete throws for that server.
            if (!RemoteOperationComponents.TryGetValue(vssWriterComponent.ServerName, out remoteComponentDependencies))
            {
                remoteComponentDependencies = new List<VssComponent>();
                RemoteOperationComponents.Add(vssWriterComponent.ServerName, remoteComponentDependencies);
            }

            remoteComponentDependencies.Add(vssWriterComponent);
        }

        /// <summary>
        /// Same registration as the writer overload, without any local VSS selection, since
        /// non-writer components have no writer to add.
        /// </summary>
        private void SelectRemoteVssComponent(VssNonWriterComponent vssNonWriterComponent)
        {
            if (vssNonWriterComponent.ServerName.Equals(Environment.MachineName.ToUpper()))
            {
                throw new PBException(string.Format("Component {0} does not have a remote dependency!", vssNonWriterComponent.Name));
            }

            VssOperationConfig remoteOperationConfig;
            if (!RemoteOperationConfigs.TryGetValue(vssNonWriterComponent.ServerName, out remoteOperationConfig))
            {
                remoteOperationConfig = new VssBackupOperationConfig(backupConfig, backupConfig.BackupType, vssNonWriterComponent.ServerName, backupConfig.BackupSetDirectoryName, backupConfig.LastFullBackupSetId, backupConfig.LastFullBackupSetRoot, backupConfig.LastFullBackupSetDirectoryName);
                RemoteOperationConfigs.Add(vssNonWriterComponent.ServerName, remoteOperationConfig);
            }

            foreach (VssNonWriterComponentDependency nonWriterDependency in vssNonWriterComponent.Dependencies)
            {
                nonWriterDependency.LastFullBackupConfig = vssNonWriterComponent.LastFullBackupConfig;
                remoteOperationConfig.RemoteDependencies.Add(nonWriterDependency);
            }

            IList<VssComponent> remoteComponentDependencies;

            if (!RemoteOperationComponents.TryGetValue(vssNonWriterComponent.ServerName, out remoteComponentDependencies))
            {
                remoteComponentDependencies = new List<VssComponent>();
                RemoteOperationComponents.Add(vssNonWriterComponent.ServerName, remoteComponentDependencies);
            }

            remoteComponentDependencies.Add(vssNonWriterComponent);
        }

        /// <summary>
        /// Used by a dependent operation for each writer dependency sent by the originating server.
        /// It skips the dependency with a warning when the writer metadata or the component is
        /// missing locally. Otherwise it selects it in VSS and adds a Database-type component
        /// rebuilt from the writer metadata to LocalSelectedComponents, so it is copied and
        /// recorded like a local component.
        /// </summary>
        private void ProcessRemoteOperationDependencies(IVssBackupComponents vssBackup, VssWriterComponentDependency vssWriterComponentDependency)
        {
            // if the component does not exist, skip it, otherwise the AddComponent method fails
            if (!VssComponentHelper.DoesWriterMetadataExist(vssBackup, vssWriterComponentDependency.WriterId))
            {
                Logger.Instance.Debug(string.Format("Not selecting remote dependency {0} with writer ID {1} for backup because the writer metadata document does not exist on this server. This component will not be part of the backup set.",
                                                    vssWriterComponentDependency.Name, vssWriterComponentDependency.WriterId));

                if (vssWriterComponentDependency.WriterId.Equals(SharedConstants.WriterIdOSearch14Writer)
                    || vssWriterComponentDependency.WriterId.Equals(SharedConstants.WriterIdOSearch15Writer))
                {
                    this.OperationMessages.Add(new OperationMessage(OperationMessageCode._1210108, ErrorMessages._1210108, OperationMessageLevel.Warning));
                    Logger.Instance.Warn(ErrorMessages._1210108);
                }
                else if (vssWriterComponentDependency.WriterId.Equals(SharedConstants.WriterIdSPSearch4Writer))
                {
                    this.OperationMessages.Add(new OperationMessage(OperationMessageCode._1210109, ErrorMessages._1210109, OperationMessageLevel.Warning));
                    Logger.Instance.Warn(ErrorMessages._1210109);
                }

                return;
            }

            if (!VssComponentHelper.DoesWMComponentExist(vssBackup, vssWriterComponentDependency.WriterId, vssWriterComponentDependency.Name, vssWriterComponentDependency.LogicalPath)
                && !this.DoesComponentExistOnLastVssComponentsList(vssWriterComponentDependency))
            {
                var message = string.Format(ErrorMessages._1210116, vssWriterComponentDependency.Name, vssWriterComponentDependency.WriterId);
                OperationMessages.Add(new OperationMessage(OperationMessageCode._1210116, message, OperationMessageLevel.Warning));
                Logger.Instance.Warn(message);
                return;
            }

            SelectVssComponent(vssBackup, vssWriterComponentDependency.WriterId, vssWriterComponentDependency.Name, vssWriterComponentDependency.LogicalPath, vssWriterComponentDependency.LastFullBackupConfig.BackupStamp);

            Guid writerInstanceId;
            using (var vssWMComponent = VssComponentHelper.FindWMComponent(vssBackup, vssWriterComponentDependency.WriterId, vssWriterComponentDependency.Name, vssWriterComponentDependency.LogicalPath, out writerInstanceId))
            {
                var currentComponent = VssComponentHelper.BuildVssWriterComponent(vssWriterComponentDependency.WriterId, vssWMComponent, vssWriterComponentDependency.Name, vssWriterComponentDependency.ServerName, VssComponentType.Database);
                currentComponent.LastFullBackupConfig = vssWriterComponentDependency.LastFullBackupConfig;
                LocalSelectedComponents.Add(currentComponent);
            }
        }

        /// <summary>
        /// The factory rebuilds the component, and its file list, from name and server alone. Its
        /// volumes are queued and it is copied like any local non-writer component.
        /// </summary>
        private void ProcessRemoteOperationDependencies(VssNonWriterComponentDependency vssNonWriterComponentDependency)
        {
            var vssNonWriterComponent = VssNonWriterComponentFactory.BuildNonWriterComponent(vssNonWriterComponentDependency.Name, vssNonWriterComponentDependency.ServerName);

            SelectVssComponent(vssNonWriterComponent);
            LocalSelectedComponents.Add(vssNonWriterComponent);
        }

        /// <summary>
        /// Groups mount paths under the snapshot that covers them, ignoring case when checking
        /// duplicates. ExecuteVssBackup exposes each group once and maps every path in it to the
        /// same folder.
        /// </summary>
        private void AddExposedVolume(Guid snapshotId, string volume)
        {
            List<string> exposedVolumes;
            if (!snapshotVolumes.TryGetValue(snapshotId, out exposedVolumes))
            {
                exposedVolumes = new List<string>();
                snapshotVolumes[snapshotId] = exposedVolumes;
            }

            if (!exposedVolumes.Contains(volume, StringComparer.CurrentCultureIgnoreCase))
            {
                exposedVolumes.Add(volume);
            }
        }

        /// <summary>
        /// Writer file paths may contain environment variables and may sit under a non-root mount
        /// point; RetrieveVolumePath handles both and returns an upper-cased root. Entries with an
        /// empty path are skipped.
        /// </summary>
        private void AddVolumesForSnapshot(IEnumerable<VssWMFileDescriptor> files)
        {
            foreach (VssWMFileDescriptor file in files)
            {
                if (string.IsNullOrEmpty(file.Path))
                    continue;

                string volumePath = RetrieveVolumePath(file.Path);

                if (!volumesToSnapshot.Contains(volumePath))
                {
                    volumesToSnapshot.Add(volumePath);
                }
            }
        }

        /// <summary>
        /// Non-writer file paths are reduced with Path.GetPathRoot only, without the mount point
        /// lookup or environment expansion used for writer files. Entries whose root is null are
        /// skipped, and roots are upper-cased before the duplicate check.
        /// </summary>
        private void AddVolumesForSnapshot(IEnumerable<FileDescription> files)
        {
            foreach (FileDescription fileDescription in files)
            {
                string volumePath = Path.GetPathRoot(fileDescription.Path);

                if (volumePath == null)
                    continue;

                volumePath = FormatVolumePath(volumePath);

                if (!volumesToSnapshot.Contains(volumePath.ToUpper()))
                {
                    volumesToSnapshot.Add(volumePath.ToUpper());
                }
            }
        }

        /// <summary>
        /// Takes the first non-root mount point that the path starts with, ignoring case. If none
        /// matches, it takes the drive root of the expanded path. The result is formatted and
        /// upper-cased. With mount point C:\Mount\Data, c:\mount\data\db\x.mdf gives
        /// C:\MOUNT\DATA\. %SystemRoot%\x expands to C:\Windows\x and gives C:\.
        /// </summary>
        private string RetrieveVolumePath(string path)
        {
            var volumeName = noRootMountPoints.FirstOrDefault(c => path.StartsWith(c, StringComparison.CurrentCultureIgnoreCase));
            volumeName = volumeName ?? Path.GetPathRoot(Environment.ExpandEnvironmentVariables(path));
            volumeName = FormatVolumePath(volumeName);
            return volumeName.ToUpper();
        }

        private string FormatVolumePath(string volumePath)
        {
            // A null or empty path is returned unchanged after the warning, so callers get the
            // same null or empty value back.
            if (string.IsNullOrEmpty(volumePath))
            {
                Logger.Instance.Warn("Volume path is null.");
                return volumePath;
            }

            // Trailing separators are trimmed and exactly one is appended. "C:" becomes "C:\",
            // and "C:\\" also becomes "C:\" ("/" stays "/" where the separator is "/"). This keeps
            // volume keys comparable.
            var formattedVolumePath = string.Format(@"{0}{1}", volumePath.TrimEnd('\\', Path.DirectorySeparatorChar), Path.DirectorySeparatorChar);
            Logger.Instance.Debug(string.Format("Formatting volume path from '{0}' to '{1}'.", volumePath, formattedVolumePath));
            return formattedVolumePath;
        }

        /// <summary>
        /// Creates and returns the first numbered folder that does not exist yet under the
        /// temporary location. If folders 1 and 2 already exist, it creates and returns the folder
        /// named 3.
        /// </summary>
        private static string GenerateVolumeMountPath()
        {
            var tempPath = GetTemporalLocation();
            var localCount = 1;
            while (true) // Just in case there have been several concurrent backups running.
            {
                var directoryPath = Path.Combine(tempPath, localCount.ToString());
                if (Directory.Exists(directoryPath))
                {
                    localCount++;
                    continue;
                }

                Directory.CreateDirectory(directoryPath);
                return directoryPath;
            }
        }

        /// <summary>
        /// The configured folder is upper-cased. TEMP or TMP is read as the environment variable of
        /// that name, and an empty or missing folder falls back to Path.GetTempPath. Any exception
        /// is logged and also falls back to Path.GetTempPath.
        /// </summary>
        private static string GetTemporalLocation()
        {
            string directoryPath;
            try
            {
                directoryPath = BackupServer.Instance.ServiceConfig.TemporalFolder.ToUpper();
                if (directoryPath == "TEMP" || directoryPath == "TMP")
                {
                    directoryPath = Environment.GetEnvironmentVariable(directoryPath);
                }

                if (string.IsNullOrEmpty(directoryPath) || !Directory.Exists(directoryPath))
                {
                    directoryPath = Path.GetTempPath();
                }
            }
            catch (Exception error)
            {
                Logger.Instance.Warn(string.Format(SharedResources.Warning_ProblemOnTemporalFolderValidation, error.Message));
                directoryPath = Path.GetTempPath();
            }

            return directoryPath;
        }

        /// <summary>
        /// Same as the overload with a writer ID, passing null, which changes only the wording of
        /// the error thrown for an unexposed volume.
        /// </summary>
        private string BuildVolumeSourceFilePath(string path, string filename, string componentName)
        {
            return BuildVolumeSourceFilePath(path, filename, null, componentName);
        }

        /// <summary>
        /// Maps a live path to the same location inside the exposed snapshot. The volume root is
        /// found with RetrieveVolumePath, cut off the path along with any leading backslashes, and
        /// the rest is appended to the exposed folder. For D:\Data\Logs exposed at C:\Temp\3, the
        /// result is C:\Temp\3\Data\Logs. A bare D: gives root D:\, which is longer than the path,
        /// so the exposed folder itself is returned.
        /// </summary>
        private string BuildVolumeSourceFilePath(string path, string fileName, Nullable<Guid> writerId, string componentName)
        {
            string pathRoot = RetrieveVolumePath(path);

            if (pathRoot == null)
                throw new PBException(string.Format("Path root of file {0} in component {1} is null!", fileName, componentName));

            string pathWithoutVolume = pathRoot.Length > path.Length ? string.Empty : path.Remove(0, pathRoot.Length).TrimStart("\\".ToArray());

            string exposedPath = null;

            // The key is the upper-cased root from RetrieveVolumePath, matching the upper-cased
            // keys stored when the snapshots were exposed. A root with no exposed snapshot throws,
            // naming the writer when one was given.
            if (!exposedSnapshotVolumes.TryGetValue(pathRoot, out exposedPath))
            {
                if (writerId.HasValue)
                {
                    throw new PBException(string.Format("File {0} in component {1} for writer {2} is on volume {3}; this volume is not exposed as a snapshot!", fileName, componentName, writerId, pathRoot));
                }

                throw new PBException(string.Format("File {0} in component {1} is on volume {2}; this volume is not exposed as a snapshot!", fileName, componentName, pathRoot));
            }

            return Path.Combine(exposedPath, pathWithoutVolume);
        }

        /// <summary>
        /// The reverse of BuildVolumeSourceFilePath. It takes the original path's upper-cased drive
        /// root, removes the exposed folder plus one separator from the snapshot path, and appends
        /// the rest to that root. For original d:\data and snapshot path C:\Temp\3\Data\a.txt with
        /// D:\ exposed at C:\Temp\3, the result is D:\Data\a.txt. A root with no exposed folder
        /// throws KeyNotFoundException from the indexer.
        /// </summary>
        private string BuildOriginalPathFromExposedVolume(string originalFilePath, string exposedVolumeFullPath)
        {
            string pathRoot = Path.GetPathRoot(originalFilePath);
            if (pathRoot == null)
            {
                throw new PBException(string.Format("Could not get path root for file path {0}", originalFilePath));
            }
            pathRoot = pathRoot.ToUpper();
            string exposedPath = exposedSnapshotVolumes[pathRoot];
            string remainingPath = exposedVolumeFullPath.Remove(0, exposedPath.Length + 1);
            return Path.Combine(pathRoot, remainingPath);
        }

        /// <summary>
        /// Stores each local component's size on the component and adds it to
        /// backupConfig.TotalUncompressedBytes, which is only ever added to.
        /// AddComponentToBackupSetMetadata later copies these sizes onto the metadata entries.
        /// </summary>
        private void CalculateAllComponentFileMetadata(IVssBackupComponents vssBackup)
        {
            var calculateFileMetadataStopWatch = new Stopwatch();
            calculateFileMetadataStopWatch.Start();

            foreach (var component in LocalSelectedWriterComponents)
            {
                component.TotalFileUncompressedBytes = CalculateComponentFileMetadata(vssBackup, component.WriterId, component.Name, component.LogicalPath);

                backupConfig.TotalUncompressedBytes += component.TotalFileUncompressedBytes;

                Logger.Instance.Debug(string.Format("Total uncompressed bytes for component {0}: {1:0.000} KB", component.Name, component.TotalFileUncompressedBytes / 1024.0));
            }

            foreach (var component in LocalSelectedNonWriterComponents)
            {
                component.TotalFileUncompressedBytes = CalculateComponentFileMetadata(component);

                backupConfig.TotalUncompressedBytes += component.TotalFileUncompressedBytes;

                Logger.Instance.Debug(string.Format("Total uncompressed bytes for component {0}: {1:0.000} KB", component.Name, component.TotalFileUncompressedBytes / 1024.0));
            }

            calculateFileMetadataStopWatch.Stop();

            if (LocalSelectedComponents.Count > 0)
            {
                Logger.Instance.Debug(string.Format("Calculate file metadata elapsed time: {0:0.000} ms", calculateFileMetadataStopWatch.Elapsed.TotalSeconds));
                Logger.Instance.Debug(string.Format("Total uncompressed bytes for local selected components: {0:0.000} KB", backupConfig.TotalUncompressedBytes / 1024.0));
            }
        }

        /// <summary>
        /// Sums the bytes a writer component will copy, reading from the exposed snapshot. In a
        /// differential run, a partial file counts only the lengths of its ranges, or the whole
        /// file when the ranges cannot be parsed. A "*" entry counts its directory, recursively
        /// when flagged, and any other entry counts the single file. A file that fails is logged
        /// and counts zero. Dependencies are added recursively.
        /// </summary>
        private long CalculateComponentFileMetadata(IVssBackupComponents vssBackup, Guid writerId, string componentName, string logicalPath)
        {
            long componentUncompressedBytes = 0;
            Guid writerInstanceId;
            using (IVssWMComponent vssWMComponent = VssComponentHelper.FindWMComponent(vssBackup, writerId, componentName, logicalPath, out writerInstanceId))
            using (IVssComponent vssComponent = VssComponentHelper.FindVssComponent(vssBackup, writerId, componentName))
            {
                foreach (VssWMFileDescriptor file in vssWMComponent.Files)
                {
                    try
                    {
                        string sourceFilePath = BuildVolumeSourceFilePath(Environment.ExpandEnvironmentVariables(file.Path), file.FileSpecification, writerId, componentName);
                        var partialFile = vssComponent.PartialFiles.FirstOrDefault(testPartialFile => testPartialFile.Path.Equals(file.Path)
                                                                                                     && testPartialFile.FileName.Equals(file.FileSpecification));

                        if (partialFile != null && backupConfig.BackupType == VssBackupType.Differential)
                        {
                            Logger.Instance.Info(string.Format("Start parsing ranges data for the component '{0}'.", componentName));
                            // GetFileRanges returns a queue of ranges that is drained here. For
                            // ranges of 4096 and 8192 bytes the component gains 12288 bytes,
                            // regardless of the file's own size.
                            var ranges = PartialFileRange.GetFileRanges(partialFile.Range);
                            Logger.Instance.Info(string.Format("Ranges data was parsed for the component '{0}'.", componentName));

                            if (ranges != null)
                            {
                                while (ranges.Count > 0)
                                {
                                    PartialFileRange currentRange = ranges.Dequeue();
                                    componentUncompressedBytes += currentRange.Length;
                                }
                            }
                            else
                            {
                                var fileInfo = new FileInfo(Path.Combine(sourceFilePath, file.FileSpecification));
                                if (fileInfo.Exists)
                                {
                                    componentUncompressedBytes += fileInfo.Length;
                                }
                            }
                        }
                        else if (file.FileSpecification.Equals("*"))
                        {
                            CalculateDirectoryUncompressedFileSize(sourceFilePath, ref componentUncompressedBytes, file.IsRecursive);
                        }
                        else
                        {
                            var fileInfo = new FileInfo(Path.Combine(sourceFilePath, file.FileSpecification));
                            if (fileInfo.Exists)
                            {
                                componentUncompressedBytes += fileInfo.Length;
                            }
                        }
                    }
                    catch (Exception error)
                    {
                        Logger.Instance.Debug(string.Format("Could not calculate uncompressed bytes for file {0} with path {1} because of: {2}", file.FileSpecification, Environment.ExpandEnvironmentVariables(file.Path), error.Message));
                    }
                }

                foreach (VssWMDependency dependency in vssWMComponent.Dependencies)
                {
                    componentUncompressedBytes += CalculateComponentFileMetadata(vssBackup, dependency.WriterId, dependency.ComponentName, dependency.LogicalPath);
                }
            }

            return componentUncompressedBytes;
        }

        /// <summary>
        /// Sizes a non-writer component and records last write times. In a differential run, the
        /// component with the same name in the last full backup's metadata, matched
        /// case-sensitively, supplies the earlier write times used to detect changed files.
        /// </summary>
        private long CalculateComponentFileMetadata(VssNonWriterComponent vssNonWriterComponent)
        {
            VssNonWriterComponent lastFullBackupSetComponent = null;
            if (backupConfig.BackupType == VssBackupType.Differential && backupConfig.LastFullBackupSetMetadata != null)
            {
                lastFullBackupSetComponent = backupConfig.LastFullBackupSetMetadata.GetNonWriterVssComponents().FirstOrDefault(component => component.Name.Equals(vssNonWriterComponent.Name));
            }
            long componentUncompressedBytes = 0;

            foreach (FileDescription file in vssNonWriterComponent.Files)
            {
                try
                {
                    string sourceFilePath = BuildVolumeSourceFilePath(file.Path, file.FileSpecification, vssNonWriterComponent.Name);

                    if (file.FileSpecification.Equals("*"))
                    {
                        CalculateDirectoryUncompressedFileSize(file, sourceFilePath, ref componentUncompressedBytes, vssNonWriterComponent, lastFullBackupSetComponent);
                    }
                    else
                    {
                        var fileInfo = new FileInfo(Path.Combine(sourceFilePath, file.FileSpecification));
                        if (fileInfo.Exists)
                        {
                            componentUncompressedBytes += fileInfo.Length;
                            ProcessFileLastWriteTime(vssNonWriterComponent, lastFullBackupSetComponent, fileInfo, file);
                        }
                    }
                }
                catch (Exception error)
                {
                    Logger.Instance.Debug(string.Format("Could not calculate uncompressed bytes for file {0} with path {1} because of: {2}", file.FileSpecification, file.Path, error.Message));
                }
            }

            return componentUncompressedBytes;
        }

        /// <summary>
        /// Adds the length of every file in the directory, and of every subdirectory when
        /// recursive. A missing directory adds nothing.
        /// </summary>
        private static void CalculateDirectoryUncompressedFileSize(string sourceFilePath, ref long componentUncompressedBytes, bool isRecursive)
        {
            var directoryInfo = new DirectoryInfo(sourceFilePath);

            if (directoryInfo.Exists)
            {
                foreach (var fileInfo in directoryInfo.GetFiles())
                {
                    if (fileInfo.Exists)
                    {
                        componentUncompressedBytes += fileInfo.Length;
                    }
                }

                if (isRecursive)
                {
                    foreach (var childDirectoryInfo in directoryInfo.GetDirectories())
                    {
                        CalculateDirectoryUncompressedFileSize(Path.Combine(sourceFilePath, childDirectoryInfo.Name), ref componentUncompressedBytes, true);
                    }
                }
            }
        }

        /// <summary>
        /// Same walk as the static overload, but each file also goes through
        /// ProcessFileLastWriteTime. That is what fills the changed-file list the differential copy
        /// of non-writer components depends on.
        /// </summary>
        private void CalculateDirectoryUncompressedFileSize(FileDescription fileDescription, string sourceFilePath, ref long componentUncompressedBytes,
                                                            VssNonWriterComponent vssNonWriterComponent, VssNonWriterComponent lastFullBackupSetComponent)
        {
            var directoryInfo = new DirectoryInfo(sourceFilePath);

            if (directoryInfo.Exists)
            {
                foreach (var fileInfo in directoryInfo.GetFiles())
                {
                    if (fileInfo.Exists)
                    {
                        componentUncompressedBytes += fileInfo.Length;
                        ProcessFileLastWriteTime(vssNonWriterComponent, lastFullBackupSetComponent, fileInfo, fileDescription);
                    }
                }

                if (fileDescription.IsRecursive)
                {
                    foreach (var childDirectoryInfo in directoryInfo.GetDirectories())
                    {
                        CalculateDirectoryUncompressedFileSize(fileDescription, Path.Combine(sourceFilePath, childDirectoryInfo.Name), ref componentUncompressedBytes, vssNonWriterComponent, lastFullBackupSetComponent);
                    }
                }
            }
        }

        /// <summary>
        /// Converts the snapshot path back to the live path, which is the key used in
        /// FileLastWriteTimes. A Full run records the file's UTC write time. A Differential run
        /// marks the file changed when it is absent from the last full backup or its time differs.
        /// An UndetectableFull run does neither. Changed snapshot paths are grouped by
        /// FileDescription.
        /// </summary>
        private void ProcessFileLastWriteTime(VssNonWriterComponent vssNonWriterComponent, VssNonWriterComponent lastFullBackupSetComponent, FileInfo fileInfo, FileDescription fileDescription)
        {
            var originalFilePath = BuildOriginalPathFromExposedVolume(fileDescription.Path, fileInfo.FullName);
            var fileChanged = false;

            if (backupConfig.BackupType == VssBackupType.Full)
            {
                // Add throws on a duplicate path. The exception is caught by the caller after the
                // file's size has been counted.
                vssNonWriterComponent.FileLastWriteTimes.Add(originalFilePath, fileInfo.LastWriteTimeUtc);
            }
            else if (backupConfig.BackupType == VssBackupType.Differential)
            {
                DateTime lastBackupWriteTime;
                // A file whose last full time was 10:00 UTC and is now 10:05 UTC is marked
                // changed. A new file with no earlier entry is also marked changed, as is every
                // file when no last full component was found.
                if (lastFullBackupSetComponent != null && lastFullBackupSetComponent.FileLastWriteTimes.TryGetValue(originalFilePath, out lastBackupWriteTime))
                {
                    if (!fileInfo.LastWriteTimeUtc.Equals(lastBackupWriteTime))
                    {
                        fileChanged = true;
                    }
                }
                else
                {
                    fileChanged = true;
                }
            }

            if (fileChanged)
            {
                StringCollection changedFiles;
                if (nonWriterComponentsDiffChangedFiles.TryGetValue(fileDescription, out changedFiles))
                {
                    changedFiles.Add(fileInfo.FullName);
                }
                else
                {
                    changedFiles = new StringCollection();
                    changedFiles.Add(fileInfo.FullName);
                    nonWriterComponentsDiffChangedFiles.Add(fileDescription, changedFiles);
                }

                Logger.Instance.Debug(
                    string.Format("File {0} has changed since last full backup; including this file in the differential backup", fileInfo.FullName));
            }
        }

        /// <summary>
        /// Gives each file entry of a component its own backup subdirectory when the component has
        /// more than one "*" entry, so wildcard folders with the same relative names do not
        /// overwrite each other. For entries A "*", B "*" and C x.cfg, the subdirectories are 0, 1
        /// and 2. A single-entry component is never split.
        /// </summary>
        private void CreateComponentBackupSubdirectories()
        {
            foreach (var component in LocalSelectedComponents)
            {
                if (component.Files.Count <= 1)
                    continue;

                int wildcardEntryCount = 0;
                foreach (FileDescription file in component.Files)
                {
                    if (file.FileSpecification.Equals("*"))
                        wildcardEntryCount++;
                }

                if (wildcardEntryCount > 1)
                {
                    for (int i = 0; i < component.Files.Count; i++)
                        component.Files[i].ComponentBackupSubdirectory = i.ToString();
                }
            }
        }

        /// <summary>
        /// Copies one writer component and then its dependencies, and reports the result to VSS. It
        /// returns true and records the component in the metadata only when its own files and every
        /// dependency copied. On a dependency failure or any exception, the component's backup
        /// folder is deleted, the component is marked failed in VSS, a warning is added, and false
        /// is returned without rethrowing.
        /// </summary>
        private bool CopyFilesForComponent(IVssBackupComponents vssBackup, Guid writerId, string componentName, string logicalPath, bool isThirdParty, FullBackupSet lastFullBackupConfig)
        {
            // Matched by writer ID and case-sensitive name. Dependencies reached by recursion may
            // not be in the local list, and then no subdirectory is applied to their files.
            var selectedWriterComponent = LocalSelectedWriterComponents.FirstOrDefault(component => component.WriterId.Equals(writerId) && component.Name.Equals(componentName));
            var componentBackupPathRoot = VssBackupSetHelper.ConstructBackupSetComponentRoot(this.backupConfig.BackupSetAssemblyVersion, this.backupConfig.BackupSetDirectory, Environment.MachineName, componentName);

            Guid writerInstanceId;
            using (IVssWMComponent vssWMComponent = VssComponentHelper.FindWMComponent(vssBackup, writerId, componentName, logicalPath, out writerInstanceId))
            using (IVssComponent vssComponent = VssComponentHelper.FindVssComponent(vssBackup, writerId, componentName))
            {
                try
                {
                    StorageSession.CreateDirectory(componentBackupPathRoot);

                    foreach (VssWMFileDescriptor file in vssWMComponent.Files)
                    {
                        var fileComponentBackupPathRoot = componentBackupPathRoot;

                        if (selectedWriterComponent != null)
                        {
                            string wmPath = Environment.ExpandEnvironmentVariables(file.Path);
                            string wmFileSpecification = file.FileSpecification;
                            // The metadata path is expanded before comparing with the stored
                            // FileDescription paths, which exact string equality requires. No
                            // match throws, which lands in this method's catch and fails the
                            // component.
                            var selectedWriterFileDescription = selectedWriterComponent.Files.FirstOrDefault(fileDescription => fileDescription.Path.Equals(wmPath) &&
                                                                                                                      fileDescription.FileSpecification.Equals(wmFileSpecification));

                            if (selectedWriterFileDescription == null)
                                throw new PBException(string.Format("Could not find matching FileDescription with path {0} and file specification {1} for selected local component {2} with writer ID {3}",
                                                                    Environment.ExpandEnvironmentVariables(wmPath), wmFileSpecification, componentName, writerId));

                            // If the component has more than one "*" entry, subdirectories in the
                            // backup set will be created for its folders.
                            if (selectedWriterFileDescription.ComponentBackupSubdirectory != null && !IsIndexComponentGroup(fileComponentBackupPathRoot))
                            {
                                // The subdirectory is skipped when the component root is an index
                                // component group, which gets its own per-file split below
                                // instead.
                                fileComponentBackupPathRoot = Path.Combine(componentBackupPathRoot, selectedWriterFileDescription.ComponentBackupSubdirectory);
                                StorageSession.CreateDirectory(fileComponentBackupPathRoot);
                            }
                        }

                        string sourceFilePath = BuildVolumeSourceFilePath(Environment.ExpandEnvironmentVariables(file.Path), file.FileSpecification, writerId, componentName);

                        // For an index component group with several file entries, each entry is
                        // copied under a folder named after the last segment of its snapshot
                        // source path, keeping the index folders apart.
                        if (IsIndexComponentGroup(fileComponentBackupPathRoot) && vssWMComponent.Files.Count > 1) //files count is greater than one so different index files.
                        {
                            fileComponentBackupPathRoot = Path.Combine(fileComponentBackupPathRoot, Path.GetFileName(sourceFilePath)); 
                        }

                        // Partial files are matched on the unexpanded metadata path and the file
                        // name, as VSS reports them.
                        var partialFile = vssComponent.PartialFiles.FirstOrDefault(testPartialFile => testPartialFile.Path.Equals(file.Path) &&
                                                                                                      testPartialFile.FileName.Equals(file.FileSpecification));

                        // A partial file is copied by ranges only in a differential run with a
                        // non-empty range string that parses. Otherwise a "*" entry is copied as a
                        // whole directory tree and any other entry as a single file. Backup files
                        // carry a .pb suffix.
                        if (partialFile != null && backupConfig.BackupType == VssBackupType.Differential && 
                            !string.IsNullOrEmpty(partialFile.Range) && PartialFileRange.GetFileRanges(partialFile.Range) != null)
                        {
                            Logger.Instance.Info(string.Format("Processing partial file with ranges {0}", partialFile.Range));
                            var sanitizedFileName = SharedHelper.SanitizeFileName(sourceFilePath, partialFile.FileName);
                            var rangesFileName = sanitizedFileName + ".pb";
                            var vssFileHeader = new VssFileHeader(sourceFilePath, sanitizedFileName, writerId, componentName, true);
                            FileCopyHelper.CopyPartialFileForComponent(CopyEngine, vssFileHeader, fileComponentBackupPathRoot, rangesFileName, partialFile.Range);
                        }
                        else if (file.FileSpecification.Equals("*"))
                        {
                            RecursiveCopyFilesForComponent(writerId, componentName, sourceFilePath, fileComponentBackupPathRoot);
                        }
                        else
                        {
                            var sanitizedFileName = SharedHelper.SanitizeFileName(sourceFilePath, file.FileSpecification);
                            var backupFilename = file.FileSpecification + ".pb";
                            var vssFileHeader = new VssFileHeader(sourceFilePath, sanitizedFileName, writerId, componentName,
                                false);
                            FileCopyHelper.CopyFileForComponent(CopyEngine, vssFileHeader, fileComponentBackupPathRoot, backupFilename);
                        }
                    }
                    if (!CopyEngine.WaitForDestinationFileClose)
                    {
                        CopyEngine.Reset();
                    }

                    // Dependencies are copied in order and the loop stops at the first failure,
                    // leaving later dependencies uncopied. lastDependency names the failed one in
                    // the warning.
                    bool dependencyCopyResult = true;
                    VssWMDependency lastDependency = null;
                    foreach (VssWMDependency dependency in vssWMComponent.Dependencies)
                    {
                        dependencyCopyResult = CopyFilesForComponent(vssBackup, dependency.WriterId, dependency.ComponentName, dependency.LogicalPath, isThirdParty, lastFullBackupConfig);

                        if (! dependencyCopyResult) //If any of the writer's dependency fails to copy, end the loop. 
                        {
                            Logger.Instance.Warn("Fail copying dependency " + dependency.ComponentName);
                            lastDependency = dependency;
                            break;
                        }
                    }

                    // Only a component whose files and dependencies all copied is reported to VSS
                    // as succeeded and added to the backup set metadata.
                    if (dependencyCopyResult) //if and only it all the operations above have succeeded
                    {
                        vssBackup.SetBackupSucceeded(writerInstanceId, writerId, vssWMComponent.Type, vssWMComponent.LogicalPath, vssWMComponent.ComponentName, true);
                        AddComponentToBackupSetMetadata(writerId, vssWMComponent, vssComponent, componentName, null, isThirdParty, lastFullBackupConfig);
                        return true;                        
                    }
                    else
                    {
                        //A dependency of the component process (copy files) failed, delete folder with partially copied files
                        try
                        {
                            StorageSession.DeleteDirectory(componentBackupPathRoot, true);
                        }
                        catch (Exception exception)
                        {
                            Logger.Instance.Warn(exception);
                        }

                        vssBackup.SetBackupSucceeded(writerInstanceId, writerId, vssWMComponent.Type, vssWMComponent.LogicalPath, vssWMComponent.ComponentName, false);
                        var message = string.Format(ErrorMessages._1210117, vssWMComponent.ComponentName, vssWMComponent.Caption, writerId, lastDependency.ComponentName, lastDependency.WriterId);
                        OperationMessages.Add(new OperationMessage(OperationMessageCode._1210117, message, OperationMessageLevel.Warning));
                        Logger.Instance.Warn(message);
                        return false;
                    }
                }
                catch (Exception error)
                {
                    Logger.Instance.Error(error);

                    try
                    {
                        StorageSession.DeleteDirectory(componentBackupPathRoot, true);
                    }
                    catch (Exception deleteError)
                    {
                        Logger.Instance.Warn(deleteError);
                    }

                    vssBackup.SetBackupSucceeded(writerInstanceId, writerId, vssWMComponent.Type, vssWMComponent.LogicalPath, vssWMComponent.ComponentName, false);
                    var message = string.Format(ErrorMessages._1210118, vssWMComponent.ComponentName, vssWMComponent.Caption, writerId, error.Message);
                    OperationMessages.Add(new OperationMessage(OperationMessageCode._1210118, message, OperationMessageLevel.Warning));
                    Logger.Instance.Warn(message, error);
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns true when the last backslash-separated segment of the path ends with
        /// IndexComponentGroup_ and a GUID, with or without braces. A folder named
        /// IndexComponentGroup_ followed by a braced GUID matches, while a plain component folder
        /// name does not.
        /// </summary>
        private bool IsIndexComponentGroup(string componentBackupPath)
        {
            var foldersInPath = componentBackupPath.Split(new[] { '\\' });
            var lastFolder = foldersInPath[foldersInPath.Length - 1];
            return Regex.IsMatch(lastFolder, @"IndexComponentGroup_(\{){0,1}[0-9a-fA-F]{8}\-[0-9a-fA-F]{4}\-[0-9a-fA-F]{4}\-[0-9a-fA-F]{4}\-[0-9a-fA-F]{12}(\}){0,1}$", RegexOptions.Compiled);
        }

        /// <summary>
        /// Copies one non-writer component into its folder under its server name. Full and
        /// UndetectableFull runs copy every listed file from the snapshot. Differential runs copy
        /// only the files that ProcessFileLastWriteTime marked changed, keeping their relative
        /// folders. This machine's certificate store component also exports certificates. On
        /// failure the folder is deleted and a warning is added, but the exception is not rethrown
        /// and the component stays out of the metadata.
        /// </summary>
        private void CopyFilesForComponent(VssNonWriterComponent vssNonWriterComponent)
        {
            var componentBackupPathRoot = VssBackupSetHelper.ConstructBackupSetComponentRoot(this.backupConfig.BackupSetAssemblyVersion, backupConfig.BackupSetDirectory, vssNonWriterComponent.ServerName, vssNonWriterComponent.Name);

            try
            {
                StorageSession.CreateDirectory(componentBackupPathRoot);

                foreach (FileDescription file in vssNonWriterComponent.Files)
                {
                    if (file.FileSpecification.Equals("*"))
                    {
                        // A wildcard entry is checked against the live path, not the snapshot, and
                        // skipped with a debug log when that directory does not exist.
                        var srcDirectory = new DirectoryInfo(file.Path);
                        if (!srcDirectory.Exists)
                        {
                            Logger.Instance.Debug(string.Format("Source directory {0} for component {1} does not exist!", srcDirectory.FullName, vssNonWriterComponent.Name));
                            continue;
                        }
                    }

                    string fileComponentBackupPathRoot;

                    // If the component has more than one "*" entry, subdirectories in the
                    // backup set will be created for its folders.
                    if (file.ComponentBackupSubdirectory != null)
                    {
                        fileComponentBackupPathRoot = Path.Combine(componentBackupPathRoot, file.ComponentBackupSubdirectory);
                        StorageSession.CreateDirectory(fileComponentBackupPathRoot);
                    }
                    else
                    {
                        fileComponentBackupPathRoot = componentBackupPathRoot;
                    }

                    if (this.backupConfig.BackupType == VssBackupType.Full || this.backupConfig.BackupType == VssBackupType.UndetectableFull)
                    {
                        var sourceFilePath = BuildVolumeSourceFilePath(file.Path, file.FileSpecification, vssNonWriterComponent.Name);

                        if (file.FileSpecification.Equals("*"))
                        {
                            RecursiveCopyFilesForComponent(Guid.Empty, vssNonWriterComponent.Name, sourceFilePath, fileComponentBackupPathRoot);
                        }
                        else
                        {
                            var sanitizedFileName = SharedHelper.SanitizeFileName(sourceFilePath, file.FileSpecification);
                            var backupFilename = file.FileSpecification + ".pb";
                            var vssFileHeader = new File.VssFileHeader(sourceFilePath, sanitizedFileName, Guid.Empty,
                                vssNonWriterComponent.Name, false);
                            File.FileCopyHelper.CopyFileForComponent(CopyEngine, vssFileHeader, fileComponentBackupPathRoot, backupFilename);
                        }
                    }
                    else if (this.backupConfig.BackupType == VssBackupType.Differential)
                    {
                        StringCollection changedFiles;
                        if (nonWriterComponentsDiffChangedFiles.TryGetValue(file, out changedFiles))
                        {
                            foreach (string changedFile in changedFiles)
                            {
                                // For file path D:\Data and changed file C:\Temp\3\Data\Sub\a.txt,
                                // the live path is D:\Data\Sub\a.txt. Cutting off the length of
                                // D:\Data and the leading separator leaves Sub\a.txt. The file is
                                // then copied into the Sub folder under the component root.
                                var originalSourceFilePath = BuildOriginalPathFromExposedVolume(file.Path, changedFile);
                                var fileChangedRelativePath = originalSourceFilePath.Remove(0, file.Path.Length);
                                if (fileChangedRelativePath.StartsWith("\\") || fileChangedRelativePath.StartsWith(Path.DirectorySeparatorChar.ToString()))
                                {
                                    fileChangedRelativePath = fileChangedRelativePath.Remove(0, 1);
                                }
                                string changedFileDirectory = Path.GetDirectoryName(changedFile);
                                string changedFileName = Path.GetFileName(changedFile);
                                string changedFileDestination = Path.Combine(fileComponentBackupPathRoot, Path.GetDirectoryName(fileChangedRelativePath));
                                string changedBackupFilename = changedFileName + ".pb";

                                StorageSession.CreateDirectory(changedFileDestination);
                                var vssFileHeader = new File.VssFileHeader(changedFileDirectory, changedFileName, Guid.Empty, vssNonWriterComponent.Name, false);
                                File.FileCopyHelper.CopyFileForComponent(CopyEngine, vssFileHeader, changedFileDestination, changedBackupFilename);
                            }
                        }
                    }
                }

                // Only the component named Certificate_Store_ plus the upper-cased machine name
                // exports certificates, into the matching relative folder named after the
                // upper-cased machine.
                if (vssNonWriterComponent.Name.Equals(String.Format("Certificate_Store_{0}", Environment.MachineName.ToUpper())))
                {
                    String certComponentName = String.Format("Certificate_Store_{0}", Environment.MachineName.ToUpper());
                    String certBackupFolder = String.Format("{0}\\{1}", Environment.MachineName.ToUpper(), certComponentName);
                    ExportCertificatesFromStore(certBackupFolder);
                }

                if (!CopyEngine.WaitForDestinationFileClose)
                {
                    CopyEngine.Reset();
                }

                AddComponentToBackupSetMetadata(vssNonWriterComponent);
            }
            catch (Exception error)
            {
                try
                {
                    StorageSession.DeleteDirectory(componentBackupPathRoot, true);
                }
                catch (Exception deleteError)
                {
                    Logger.Instance.Warn(deleteError);
                }

                var message = string.Format(ErrorMessages._1210119, vssNonWriterComponent.Name, vssNonWriterComponent.Description, error.Message);
                OperationMessages.Add(new OperationMessage(OperationMessageCode._1210119, message, OperationMessageLevel.Warning));
                Logger.Instance.Warn(message, error);
            }
        }

        /// <summary>
        /// Copies a snapshot directory tree into the backup, adding .pb to each file name and
        /// mirroring folder names. Creating the destination folder, and copying each file, is
        /// retried once after a two-second sleep and a copy engine reset. If the retry also fails,
        /// the first exception is rethrown. The Temporary ASP.NET Files folder of this machine's
        /// .NET configuration component is skipped at any depth of the recursion.
        /// </summary>
        private void RecursiveCopyFilesForComponent(Guid writerId, string componentName, string sourceFilePath, string componentBackupPath)
        {
            if (writerId.Equals(Guid.Empty) && componentName.Equals(String.Format("NET_Framework_Configuration_{0}", Environment.MachineName.ToUpper()))
                && sourceFilePath.EndsWith("Temporary ASP.NET Files"))
                return;

            Logger.Instance.Info(string.Format("Creating a directory in {0}", componentBackupPath));
            
            try
            {
                StorageSession.CreateDirectory(componentBackupPath);
            }
            catch (Exception exception)
            {
                Thread.Sleep(2000);

                if (!CopyEngine.WaitForDestinationFileClose)
                {
                    CopyEngine.Reset();
                }

                try
                {
                    StorageSession.CreateDirectory(componentBackupPath);
                    Logger.Instance.Info("The directory was created after the second retry");
                }
                catch (Exception retryException)
                {
                    Logger.Instance.Error("Unexpected exception ocurred in the second retry:" + retryException.Message, retryException);
                    // Rethrowing the first exception object with throw restarts its stack trace
                    // here; the retry's exception is only logged.
                    throw exception; //this is the exception we need to handle upper this methos call's
                }
            }

            var directoryInfo = new DirectoryInfo(sourceFilePath);

            foreach (var fileInfo in directoryInfo.GetFiles())
            {
                if (fileInfo.Exists)
                {
                    var backupFilename = fileInfo.Name + ".pb";
                    var vssFileHeader = new File.VssFileHeader(sourceFilePath, fileInfo.Name, writerId, componentName, false);

                    try
                    {
                        File.FileCopyHelper.CopyFileForComponent(CopyEngine, vssFileHeader, componentBackupPath, backupFilename);
                    }
                    catch (Exception exception)
                    {
                        Thread.Sleep(2000);

                        if (!CopyEngine.WaitForDestinationFileClose)
                        {
                            CopyEngine.Reset();
                        }

                        try
                        {
                            File.FileCopyHelper.CopyFileForComponent(CopyEngine, vssFileHeader, componentBackupPath, backupFilename);
                            Logger.Instance.Info("The file was copied after the second retry");
                        }
                        catch (Exception retryException)
                        {
                            Logger.Instance.Error("Second retry - Unexptected exception ocurred in file copy:" +retryException.Message, retryException);
                            throw exception; //this is the exception we need to handle upper this methos call's
                        }
                    }
                }
            }

            foreach (var childDirectoryInfo in directoryInfo.GetDirectories())
            {
                RecursiveCopyFilesForComponent(writerId, componentName, Path.Combine(sourceFilePath, childDirectoryInfo.Name), Path.Combine(componentBackupPath, childDirectoryInfo.Name));
            }
        }

        /// <summary>
        /// Exports every certificate in the local machine's personal store as a PFX file named
        /// after its serial number. A certificate that fails to export or write is reported as a
        /// message and skipped. Errors closing the store are ignored so they cannot mask an export
        /// result.
        /// </summary>
        private void ExportCertificatesFromStore(String componentBackupPathRoot)
        {
            var certificateStore = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            try
            {
                certificateStore.Open(OpenFlags.MaxAllowed);

                var certificatesEnumerator = certificateStore.Certificates.GetEnumerator();

                while (certificatesEnumerator.MoveNext())
                {

                    var certificate = certificatesEnumerator.Current;
                    try
                    {
                        var certRawData = certificate.Export(X509ContentType.Pfx);
                        // The target is a relative path under the storage session, such as
                        // MACHINE\Certificate_Store_MACHINE, followed by the serial number and
                        // .pfx.
                        String targetPath = componentBackupPathRoot + "\\" + certificate.GetSerialNumberString() + ".pfx";

                        using (Stream writeStream = StorageSession.ConstructWriteStream(OperationConfig, targetPath, certRawData.Length, false))
                        {
                            writeStream.Write(certRawData, 0, certRawData.Length);
                        }
                    }
                    catch (Exception error)
                    {
                        String message = String.Format(ErrorMessages._1210120, certificate.FriendlyName, certificate.Subject, certificate.Issuer, error.Message);
                        Logger.Instance.Debug(message);
                        OperationMessages.Add(new OperationMessage(OperationMessageCode._1210120, message));
                    }
                }
            }
            finally
            {
                try
                {
                    certificateStore.Close();
                }
                catch //We catch but we do not log intentionally
                {

                }
            }
        }

        /// <summary>
        /// Builds the metadata entry for a copied writer component from its writer metadata. The
        /// type is ThirdPartySQL for third-party databases and Database otherwise. It copies the
        /// backup stamp VSS assigned during this run, the partial files in a differential run and
        /// the size measured earlier, then hands the entry to AddComponentToBackupSetMetadataList.
        /// </summary>
        private void AddComponentToBackupSetMetadata(Guid writerId, IVssWMComponent wmComponent, IVssComponent vssComponent, string componentName, String serverName, bool isThirdPartyDatabase, FullBackupSet lastFullBackupConfig)
        {
            VssComponentType componentType = isThirdPartyDatabase ? VssComponentType.ThirdPartySQL : VssComponentType.Database;
            VssWriterComponent vssWriterComponent = VssComponentHelper.BuildVssWriterComponent(writerId, wmComponent, componentName, serverName, componentType);
            vssWriterComponent.LastFullBackupConfig = lastFullBackupConfig;
            vssWriterComponent.BackupStamp = vssComponent.BackupStamp;

            if (!string.IsNullOrEmpty(vssWriterComponent.BackupStamp))
            {
                Logger.Instance.Debug(
                    String.Format("Backup stamp of component {0}: {1}", wmComponent.ComponentName, vssWriterComponent.BackupStamp));
            }

            if (backupConfig.BackupType == VssBackupType.Differential)
            {
                foreach (VssPartialFileInfo partialFile in vssComponent.PartialFiles)
                {
                    vssWriterComponent.PartialFiles.Add(new PartialFileInfo(partialFile.FileName, partialFile.Metadata, partialFile.Path, partialFile.Range));
                }
            }

            // Dependency components copied through recursion may not be in the local list; then
            // the entry keeps whatever size BuildVssWriterComponent gave it.
            var selectedLocalComponent = LocalSelectedWriterComponents.FirstOrDefault(testComponent => testComponent.WriterId.Equals(writerId) && testComponent.Name.Equals(wmComponent.ComponentName));

            if (selectedLocalComponent != null)
            {
                vssWriterComponent.TotalFileUncompressedBytes = selectedLocalComponent.TotalFileUncompressedBytes;
            }

            if (isThirdPartyDatabase)
            {
                vssWriterComponent.Category = VssComponentCategory.ThirdPartySql;
            }

            AddComponentToBackupSetMetadataList(vssWriterComponent);
        }

        /// <summary>
        /// Components that came from a service application are filed under it. The parent is added
        /// to the metadata once, tracked by its ID. A SQL writer child goes into its
        /// DatabaseComponent list, and any other writer child without dependencies goes into
        /// ChildComponents. A non-writer child adds only the parent. Every other component is added
        /// to the metadata directly.
        /// </summary>
        private void AddComponentToBackupSetMetadataList(VssComponent component)
        {
            VssAppServiceNonWriterComponent currentServiceApplication;
            if (m_ServiceApplicationDependencyMap.TryGetValue(component.Name, out currentServiceApplication))
            {
                if (!m_ServiceApplicationTrackingList.Contains(currentServiceApplication.Id))
                {
                    BackupSetMetadata.VssComponents.Add(currentServiceApplication);
                    m_ServiceApplicationTrackingList.Add(currentServiceApplication.Id);
                }

                var writerComponent = component as VssWriterComponent;

                if (writerComponent == null)
                    return;

                if (writerComponent.WriterId == SharedConstants.WriterIdSQLWriter)
                    currentServiceApplication.DatabaseComponent.Add(writerComponent);
                else if (!writerComponent.Dependencies.Any())
                    currentServiceApplication.ChildComponents.Add(writerComponent);
            }

            if (currentServiceApplication == null)
                BackupSetMetadata.VssComponents.Add(component);
        }
        /// <summary>
        /// Copies the size measured for the same-named local component, matched case-sensitively,
        /// before adding the entry. Remote non-writer components not in the local list keep their
        /// own size.
        /// </summary>
        private void AddComponentToBackupSetMetadata(VssNonWriterComponent vssNonWriterComponent)
        {
            VssNonWriterComponent selectedComponent = LocalSelectedNonWriterComponents.FirstOrDefault(testComponent => testComponent.Name.Equals(vssNonWriterComponent.Name));

            if (selectedComponent != null)
            {
                vssNonWriterComponent.TotalFileUncompressedBytes = selectedComponent.TotalFileUncompressedBytes;
            }

            AddComponentToBackupSetMetadataList(vssNonWriterComponent);
        }

        /// <summary>
        /// Saves the VSS backup components document and one writer metadata document per writer in
        /// the session. Each name starts with the server name and ends with _Full or _Diff, as in
        /// SRV1.BackupComponents_Full.xml. The writer metadata file names are added to the backup
        /// set metadata. A writer in the session with no gathered metadata throws.
        /// </summary>
        private void WriteXmlDocuments(IVssBackupComponents vssBackup)
        {
            Logger.Instance.Debug("Saving component documents.");

            var backupSetMetadataServerName = !String.IsNullOrEmpty(backupConfig.BackupServerName) ? backupConfig.BackupServerName : Environment.MachineName.ToUpper();

            var documentOptionalSuffix = CurrentBackupType == VssBackupType.Full || CurrentBackupType == VssBackupType.UndetectableFull 
                                       ? "_Full"
                                       : "_Diff";
            BackupSetMetadata.BackupComponentsDocumentFilename = string.Format("{0}.BackupComponents{1}.xml",
                                                                               backupSetMetadataServerName,
                                                                               documentOptionalSuffix);
            string backupDocsFilename = BackupSetMetadata.BackupComponentsDocumentFilename;
            // The length passed to ConstructWriteStream is the string's character count, not an
            // encoded byte count.
            var backupComponentsXml = vssBackup.SaveAsXml();

            // write backup components document
            using (Stream writeStream = StorageSession.ConstructWriteStream(backupConfig, backupDocsFilename, backupComponentsXml.Length, false))
            using (var streamWriter = new StreamWriter(writeStream))
            {
                streamWriter.Write(backupComponentsXml);
            }

            // write writer metadata documents
            foreach (IVssWriterComponents writerComponent in vssBackup.WriterComponents)
            {
                Guid writerId = writerComponent.WriterId;
                using (var iVssExamineWriterMetadata = vssBackup.WriterMetadata.FirstOrDefault(testWriterMetadata => testWriterMetadata.WriterId.Equals(writerId)))
                {
                    if (iVssExamineWriterMetadata == null)
                    {
                        throw new PBException(string.Format("Cannot save writer metadata for writer {0}; writer metadata not found", writerId));
                    }

                    string writerMetadataFilename = string.Format("{0}.{1}.WriterMetadata{2}.xml", backupSetMetadataServerName, writerId,
                                                                  documentOptionalSuffix);
                    string writerMetadataDocXml = iVssExamineWriterMetadata.SaveAsXml();
                    using (
                        Stream writeStream = StorageSession.ConstructWriteStream(backupConfig, writerMetadataFilename, writerMetadataDocXml.Length, false)
                        )
                    using (var streamWriter = new StreamWriter(writeStream))
                    {
                        streamWriter.Write(writerMetadataDocXml);
                    }

                    BackupSetMetadata.WriterMetadataDocumentFilenames.Add(writerMetadataFilename);
                }
            }
        }

        /// <summary>
        /// Fills the backup set metadata with the operation status, output, byte counts, dates and
        /// last full set ID, then serializes it into the backup set directory. A dependent
        /// operation prefixes the file name with its server name. A missing start or end date
        /// becomes the current UTC time. Up to 10 attempts are made. After the last failure only an
        /// error is logged, and nothing is thrown.
        /// </summary>
        internal void WriteVssBackupSetMetadata()
        {
            var documentOptionalSuffix = CurrentBackupType == VssBackupType.Full || CurrentBackupType == VssBackupType.UndetectableFull ? VssBackupConstants.VssMetadataFilenameSuffixFull : VssBackupConstants.VssMetadataFilenameSuffixDiff;

            var backupMetadataFilename = String.Format(VssBackupConstants.VssMetadataFilenameFormatFull, documentOptionalSuffix);

            string targetFilename;
            if (backupConfig.IsDependentOperation)
            {
                var backupSetMetadataServerName = !String.IsNullOrEmpty(backupConfig.BackupServerName) ? backupConfig.BackupServerName : Environment.MachineName.ToUpper();
                targetFilename = String.Format("{0}.{1}", backupSetMetadataServerName, backupMetadataFilename);
            }
            else
            {
                targetFilename = backupMetadataFilename;
            }

            BackupSetMetadata.OperationStatusCode = this.Operation.StatusCode;
            BackupSetMetadata.ResultText = Operation.Output;
            BackupSetMetadata.TotalCompressedBytes = backupConfig.CompressedBytes;
            BackupSetMetadata.TotalUncompressedBytes = backupConfig.TotalUncompressedBytes;
            BackupSetMetadata.OperationStartDate = backupConfig.StartDate.GetValueOrDefault(DateTime.UtcNow);
            BackupSetMetadata.OperationEndDate = backupConfig.EndDate.GetValueOrDefault(DateTime.UtcNow);
            BackupSetMetadata.LastFullBackupSetGuid = backupConfig.LastFullBackupSetId;

            var targetFilePath = Path.Combine(backupConfig.BackupSetDirectory, targetFilename);

            Logger.Instance.Debug("Saving metadata file...");

            int attempt = 0;
            // One event is shared by all attempts, so a serialization that finishes after its
            // attempt timed out can set it and release a later attempt's wait early.
            var writeWait = new AutoResetEvent(false);
            do
            {
                // Attempt 1 waits up to 6 minutes and attempt 10 up to 60 minutes, so ten
                // timed-out attempts can wait 330 minutes in total.
                var timeout = TimeSpan.FromMilliseconds(360000 * ++attempt); //Increase 6 min per attempt
                try
                {
                    // On a file system the metadata is serialized to a local temporary file first
                    // and then copied over the target. Other storage types serialize straight into
                    // a storage stream.
                    if (StorageSession.StorageType == Melretro.IO.StorageDevice.FileSystem)
                    {
                        var temporalFilePath = Path.Combine(GetTemporalLocation(), targetFilename);
                        Logger.Instance.Debug("Deleting old temporal metadata file.");
                        Melretro.IO.File.Helpers.DeleteFile(temporalFilePath);
                        using (Stream temporalWriteStream = StorageSession.ConstructWriteStream(temporalFilePath, false))
                        {
                            // Serialization runs on a pool thread while this thread waits with the
                            // attempt's timeout. The stream is disposed when the wait returns,
                            // whether or not serialization finished.
                            ThreadPool.QueueUserWorkItem(state =>
                            {
                                var binaryFormatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                                binaryFormatter.Serialize(temporalWriteStream, BackupSetMetadata);
                                writeWait.Set();
                            });
                            writeWait.WaitOne(timeout);
                        }

                        System.IO.File.Copy(temporalFilePath, targetFilePath, true);
                        Logger.Instance.Debug(
                            String.Format("The metadata file '{0}' was copied to {1}.", targetFilename, backupConfig.BackupSetDirectory));
                        Melretro.IO.File.Helpers.DeleteFile(temporalFilePath);

                        Logger.Instance.Debug(
                            String.Format("The temporal metadata file '{0}' was removed.", temporalFilePath));
                    }
                    else
                    {
                        using (var writeStream = StorageSession.ConstructWriteStream(backupConfig, targetFilename, false, false, 1000))
                        {
                            Logger.Instance.Debug(String.Format("Saving the metadata file using a writeStream: {0}",
                                                                writeStream == null ? "null" : writeStream.ToString()));
                            ThreadPool.QueueUserWorkItem(state =>
                            {
                                var binaryFormatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                                binaryFormatter.Serialize(writeStream, BackupSetMetadata);
                                writeWait.Set();
                            });
                            writeWait.WaitOne(timeout);
                        }
                    }

                    // Success is judged only by the target file existing; otherwise the loop
                    // starts the next attempt with a longer timeout.
                    if (StorageSession.FileExists(targetFilePath))
                    {
                        Logger.Instance.Debug(String.Format("The metadata file was correctly saved on '{0}' in the attempt '{1}'.", targetFilePath, attempt));
                        return;
                    }
                }
                catch (Exception error)
                {
                    Logger.Instance.Warn(String.Format("A problem occurred saving the metadata file on the attemp {0}.", attempt), error);
                }
            } while (attempt < 10);

            Logger.Instance.Error("The metadata file was not saved.");
        }

        /// <summary>
        /// For each remote server, waits for its completion notification. On failure it adds a
        /// warning and marks that server's SP VSS writer components failed in the local VSS
        /// session. On success it loads the server's backup set metadata and adds each remote
        /// component only when every one of its dependencies appears there. Found dependencies also
        /// receive their parent's last full backup data.
        /// </summary>
        private void WaitForRemoteOperationsToComplete(IVssBackupComponents vssBackup)
        {
            foreach (KeyValuePair<string, VssOperationConfig> remoteOperationEntry in RemoteOperationConfigs)
            {
                var serverName = remoteOperationEntry.Key;
                var remoteOperationConfig = remoteOperationEntry.Value;

                bool operationWaitResult = OperationManager.Instance.WaitForOperationCompleteNotification(
                    backupConfig.OperationGuid,
                    remoteOperationConfig.OperationGuid,
                    serverName);

                if (!operationWaitResult)
                {
                    var message = string.Format(ErrorMessages._1210121, serverName);
                    OperationMessages.Add(
                        new OperationMessage(OperationMessageCode._1210121,
                        message,
                        OperationMessageLevel.Warning));
                }

                IList<VssComponent> remoteComponents;
                if (!RemoteOperationComponents.TryGetValue(serverName, out remoteComponents))
                {
                    // Every server in RemoteOperationConfigs should have a component list from the
                    // SelectRemoteVssComponent overloads; a missing one throws and fails the whole
                    // backup.
                    throw new PBException(string.Format("Could not find collection of remote components for operation on server {0}", serverName));
                }

                VssBackupSetMetadata remoteVssBackupSetMetadata = null;
                if (operationWaitResult)
                {
                    remoteVssBackupSetMetadata = VssBackupSetHelper.GetVssBackupSetMetadata(StorageSession, serverName, backupConfig, CurrentBackupType);
                }

                foreach (VssComponent remoteComponent in remoteComponents)
                {
                    var remoteVssWriterComponent = remoteComponent as VssWriterComponent;
                    if (remoteVssWriterComponent != null)
                    {
                        // SP VSS writer components were added to the local VSS session when they
                        // were registered, so their outcome is reported here. On failure nothing
                        // more is done for the component.
                        if (remoteVssWriterComponent.WriterId.Equals(SharedConstants.WriterIdSPVSSWriter))
                        {
                            Guid writerInstanceId;
                            using (var vssWMComponent = VssComponentHelper.FindWMComponent(vssBackup, remoteVssWriterComponent.WriterId, remoteVssWriterComponent.Name, remoteVssWriterComponent.LogicalPath, out writerInstanceId))
                            {
                                if (operationWaitResult)
                                {
                                    vssBackup.SetBackupSucceeded(writerInstanceId, remoteVssWriterComponent.WriterId, vssWMComponent.Type, vssWMComponent.LogicalPath, vssWMComponent.ComponentName, true);
                                }
                                else
                                {
                                    vssBackup.SetBackupSucceeded(writerInstanceId, remoteVssWriterComponent.WriterId, vssWMComponent.Type, vssWMComponent.LogicalPath, vssWMComponent.ComponentName, false);
                                    continue;
                                }
                            }
                        }

                        if (operationWaitResult)
                        {
                            bool parentComponentShouldBeAdded = true;
                            foreach (var remoteWriterDependency in remoteVssWriterComponent.Dependencies)
                            {
                                // A dependency counts as present only if the remote metadata holds
                                // a component of that writer with the same name, matched
                                // case-sensitively. If the writer has no components there at all,
                                // the parent is dropped as well.
                                var remoteWriterDependencies = remoteVssBackupSetMetadata.GetVssComponentsForWriter(remoteWriterDependency.WriterId);
                                if (remoteWriterDependencies.Count > 0)
                                {
                                    var currentDependencyComponent =
                                        remoteWriterDependencies.FirstOrDefault(testComponent => testComponent.Name.Equals(remoteWriterDependency.Name));

                                    if (currentDependencyComponent == null)
                                    {
                                        parentComponentShouldBeAdded = false;
                                        var message = string.Format(ErrorMessages._1210122,
                                                                    remoteVssWriterComponent.Name, remoteVssWriterComponent.Description,
                                                                    remoteVssWriterComponent.WriterId, remoteWriterDependency.Name,
                                                                    remoteWriterDependency.WriterId, remoteWriterDependency.ServerName);
                                        OperationMessages.Add(new OperationMessage(OperationMessageCode._1210122, message, OperationMessageLevel.Warning));
                                        Logger.Instance.Warn(message);
                                    }
                                    else
                                    {
                                        // We need to restore the dependencies after the remote VSS has finished processing databases.
                                        currentDependencyComponent.LastFullBackupConfig = remoteWriterDependency.LastFullBackupConfig;
                                    }
                                }
                                else //no dependencies for parent component
                                {
                                    parentComponentShouldBeAdded = false;
                                    var message = string.Format(ErrorMessages._1210122,
                                                                remoteVssWriterComponent.Name, remoteVssWriterComponent.Description,
                                                                remoteVssWriterComponent.WriterId, remoteWriterDependency.Name,
                                                                remoteWriterDependency.WriterId, remoteWriterDependency.ServerName);
                                    OperationMessages.Add(new OperationMessage(OperationMessageCode._1210122, message, OperationMessageLevel.Warning));
                                    Logger.Instance.Warn(message);
                                }
                            }
                            if (parentComponentShouldBeAdded)
                            {
                                // Non-third-party SQL and SP VSS writer components are rebuilt
                                // from the local writer metadata, so their entries carry this
                                // session's backup stamp. Other components, and third-party SQL
                                // ones, are added as they were registered.
                                if (remoteVssWriterComponent.WriterId.Equals(SharedConstants.WriterIdSQLWriter) || remoteVssWriterComponent.WriterId.Equals(SharedConstants.WriterIdSPVSSWriter))
                                {
                                    if (remoteVssWriterComponent.Category != VssComponentCategory.ThirdPartySql)
                                    {
                                        Guid writerInstanceId;
                                        using (var vssWMComponent = VssComponentHelper.FindWMComponent(vssBackup, remoteVssWriterComponent.WriterId, remoteVssWriterComponent.Name, remoteVssWriterComponent.LogicalPath, out writerInstanceId))
                                        using (var vssComponent = VssComponentHelper.FindVssComponent(vssBackup, remoteVssWriterComponent.WriterId, remoteVssWriterComponent.Name))
                                        {
                                            AddComponentToBackupSetMetadata(remoteVssWriterComponent.WriterId, vssWMComponent, vssComponent, remoteVssWriterComponent.Name, remoteVssWriterComponent.ServerName, remoteVssWriterComponent.IsThirdParty, remoteVssWriterComponent.LastFullBackupConfig);
                                            continue;
                                        }
                                    }
                                }

                                AddComponentToBackupSetMetadataList(remoteVssWriterComponent);
                            }
                        }
                    }

                    // A remote non-writer component is added only if each of its dependencies
                    // appears by name among the remote metadata's non-writer components. It is
                    // then sized and recorded through the local non-writer path.
                    var remoteVssNonWriterComponent = remoteComponent as VssNonWriterComponent;
                    if (remoteVssNonWriterComponent != null)
                    {
                        if (operationWaitResult)
                        {
                            bool parentComponentShouldBeAdded = true;
                            foreach (var remoteNonWriterDependency in remoteVssNonWriterComponent.Dependencies)
                            {
                                var remoteNonWriterDependencies = remoteVssBackupSetMetadata.GetNonWriterVssComponents();
                                if (remoteNonWriterDependencies.Count > 0)
                                {
                                    var currentDependencyComponent =
                                        remoteNonWriterDependencies.FirstOrDefault(testComponent => testComponent.Name.Equals(remoteNonWriterDependency.Name));

                                    if (currentDependencyComponent == null)
                                    {
                                        parentComponentShouldBeAdded = false;
                                        var message = string.Format(ErrorMessages._1210123, remoteVssNonWriterComponent.Name, remoteNonWriterDependency.Name,
                                                                    remoteNonWriterDependency.ServerName);
                                        OperationMessages.Add(new OperationMessage(OperationMessageCode._1210123, message, OperationMessageLevel.Warning));
                                        Logger.Instance.Warn(message);
                                    }
                                }
                                else //no dependencies for parent component
                                {
                                    parentComponentShouldBeAdded = false;
                                    var message = string.Format(ErrorMessages._1210123, remoteVssNonWriterComponent.Name, remoteNonWriterDependency.Name,
                                                                remoteNonWriterDependency.ServerName);
                                    OperationMessages.Add(new OperationMessage(OperationMessageCode._1210123, message, OperationMessageLevel.Warning));
                                    Logger.Instance.Warn(message);
                                }
                            }
                            if (parentComponentShouldBeAdded)
                            {
                                AddComponentToBackupSetMetadata(remoteVssNonWriterComponent);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Records differential base LSNs only when the run establishes a new base: a Full config,
        /// or a Differential config running as Full. It collects local SQL writer components and
        /// components with a SQL writer dependency on this machine. Database names, lower-cased,
        /// are mapped to connection strings from the SQL servers known to an originating operation.
        /// Each database then gets one LSN entry per instance and name, and a failure for one
        /// database becomes a warning.
        /// </summary>
        private void GetDifferentialBaseLsns()
        {
            if (backupConfig.BackupType == VssBackupType.Full ||
                (backupConfig.BackupType == VssBackupType.Differential && CurrentBackupType == VssBackupType.Full))
            {
                var databasesComponents = new List<VssWriterComponent>();

                foreach (var component in LocalSelectedWriterComponents)
                {
                    if (component.WriterId == SharedConstants.WriterIdSQLWriter)
                    {
                        databasesComponents.Add(component);
                    }
                    else
                    {
                        foreach (var dependency in component.Dependencies)
                        {
                            if (dependency.WriterId == SharedConstants.WriterIdSQLWriter && dependency.ServerName.Equals(Environment.MachineName,
                                                                                                                           StringComparison.InvariantCultureIgnoreCase))
                            {
                                databasesComponents.Add(component);
                                break;
                            }
                        }
                    }
                }

                var protectionProvider = SPProtectionProviderManager.GetProtectionProvider(SPProtectionProviderType.LocalSPInVSS);
                var sqlService = protectionProvider as ISQLService;

                IList<SQLServer> availableSqlServers;
                if (sqlService != null)
                {
                    if (OperationConfig.IsDependentOperation)
                    {
                        availableSqlServers = new List<SQLServer>();
                    }
                    else
                    {
                        availableSqlServers = sqlService.GetSqlServers();
                    }
                }
                else
                {
                    availableSqlServers = new List<SQLServer>();
                }

                var dbSqlConnections = new Dictionary<string, string>();
                foreach (SQLServer sqlServer in availableSqlServers)
                {
                    foreach (var sqlServerInstanceEntry in sqlServer.ContentDBsByConnection)
                    {
                        foreach (var databaseName in sqlServerInstanceEntry.Value)
                        {
                            // Keys are lower-cased database names, so the same name under two
                            // connections keeps the connection listed last.
                            dbSqlConnections[databaseName.ToLower()] = sqlServerInstanceEntry.Key;
                        }
                    }
                }

                foreach (var dbComponent in databasesComponents)
                {
                    try
                    {
                        string firstServerToAttempt = null;
                        string secondServerToAttempt = null;
                        // 73 is two 36-character GUID strings joined by the backslash checked at
                        // index 36. Both halves must parse as GUIDs for the alternative server
                        // order to be used; otherwise the catch below leaves both servers unset.
                        if (dbComponent.LogicalPath.Length == 73 && dbComponent.LogicalPath[36] == '\\') //VSS bug duplicated server name on logical path and serve name.
                        {
                            // correct this Logical Path is the OSearch Vss Bug it combines 2 WriterComponents for the same Database if the GUID are correct
                            try
                            {
                                Guid firstGuid = new Guid(dbComponent.LogicalPath.Substring(0, 36));
                                Guid secondGuid = new Guid(dbComponent.LogicalPath.Substring(37, 36));
                                if (dbComponent.Dependencies.Count > 0)
                                {
                                    firstServerToAttempt = dbComponent.Dependencies[0].LogicalPath; //the logical path of the first dependency was actually the ServerName
                                    Logger.Instance.Verbose(string.Format("OSearch database used the firstServerName: {0}", firstServerToAttempt));
                                    secondServerToAttempt = dbComponent.ServerName;
                                    Logger.Instance.Verbose(string.Format("OSearch database used the secondServerToAttempt: {0}", secondServerToAttempt));
                                }
                                else
                                {
                                    firstServerToAttempt = dbComponent.ServerName;
                                    Logger.Instance.Warn(string.Format("OSearch database used the firstServerToAttempt: {0}", firstServerToAttempt));
                                    secondServerToAttempt = dbComponent.LogicalPath;
                                    Logger.Instance.Warn(string.Format("OSearch database used the secondServerToAttempt: {0}", secondServerToAttempt));
                                }
                            }
                            catch //if Guid Parsing fails we know its regular server name
                            {
                            }
                        }
                        // By default the logical path is tried first as the server and the
                        // component's server name second.
                        if (firstServerToAttempt == null)
                        {
                            firstServerToAttempt = dbComponent.LogicalPath;
                            secondServerToAttempt = dbComponent.ServerName;
                        }

                        // An LSN already stored on the component is reused without querying, and
                        // the first server is recorded as its instance.
                        var lsn = dbComponent.Lsn;
                        var sqlServerInstance = firstServerToAttempt;

                        if (!lsn.HasValue)
                        {
                            GetLSN(dbSqlConnections, dbComponent, firstServerToAttempt, secondServerToAttempt, out sqlServerInstance, out lsn);
                            dbComponent.Lsn = lsn;
                        }

                        // Adds at most one entry per instance and database name, so a database
                        // reached through several components is recorded once.
                        if (lsn.HasValue && !BackupSetMetadata.DifferentialBaseLsnInfos.Any(i => i.SqlServerInstance == sqlServerInstance && i.DatabaseName == dbComponent.Name))
                        {
                            var newLsn = new VssBackupSetMetadataDifferentialLsnInfo(sqlServerInstance, dbComponent.Name, lsn.Value);
                            BackupSetMetadata.DifferentialBaseLsnInfos.Add(newLsn);

                            Logger.Instance.Debug(
                                string.Format("DifferentialBaseLsn for component {0} is {1}", newLsn.DatabaseName, newLsn.DifferentialBaseLsn));
                        }
                    }
                    catch (Exception error)
                    {
                        var message = string.Format(ErrorMessages._1210124,
                                                    dbComponent.Name, dbComponent.ServerName, dbComponent.LogicalPath, error.Message);
                        Logger.Instance.Warn(message, error);
                        OperationMessages.Add(new OperationMessage(OperationMessageCode._1210124, message, OperationMessageLevel.Warning));
                    }
                }
            }
        }

        /// <summary>
        /// Reads a database's differential base LSN. A known connection string is used when the
        /// database name appears in the map; otherwise the first server is queried by name. Any
        /// failure retries with the second server, although the connection string path repeats the
        /// same call. An exception from the retry goes to the caller, which turns it into a
        /// warning.
        /// </summary>
        private static void GetLSN(Dictionary<string, string> dbSqlConnections, VssWriterComponent dbComponent, string firstServerToAttempt, string secondServerToAttempt,
                                   out string sqlServerInstance, out decimal? lsn)
        {
            try
            {
                var connectionString = String.Empty;
                if (dbSqlConnections.ContainsKey(dbComponent.Name.ToLower()))
                {
                    connectionString = dbSqlConnections[dbComponent.Name.ToLower()];
                }

                if (!String.IsNullOrEmpty(connectionString))
                {
                    lsn = SharedHelper.GetDatabaseDifferentialBaseLsnFromSqlConnection(connectionString, dbComponent.Name);
                }
                else
                {
                    lsn = SharedHelper.GetDatabaseDifferentialBaseLsn(firstServerToAttempt, dbComponent.Name);
                }

                // The instance recorded is the server that answered: the first server here and the
                // second in the catch, even when both used the same connection string.
                sqlServerInstance = firstServerToAttempt;
            }
            catch
            {
                var connectionString = string.Empty;
                if (dbSqlConnections.ContainsKey(dbComponent.Name.ToLower()))
                {
                    connectionString = dbSqlConnections[dbComponent.Name.ToLower()];
                }

                if (!string.IsNullOrEmpty(connectionString))
                {
                    lsn = SharedHelper.GetDatabaseDifferentialBaseLsnFromSqlConnection(connectionString, dbComponent.Name);
                }
                else
                {
                    lsn = SharedHelper.GetDatabaseDifferentialBaseLsn(secondServerToAttempt, dbComponent.Name);
                }

                sqlServerInstance = secondServerToAttempt;
            }
        }
        #endregion
    }
}
