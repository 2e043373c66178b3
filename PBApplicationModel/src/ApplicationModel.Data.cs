using Melretro.Pointbackup.Service.Backup.Partial.Backup;
using Melretro.Pointbackup.Shared;
using Melretro.Pointbackup.Shared.Helpers;
using Melretro.Pointbackup.Shared.Service;
using Melretro.Pointbackup.Shared.Service.Management;
using Melretro.Pointbackup.Shared.Service.Management.Alerting;
using Melretro.Pointbackup.Shared.Service.SearchConditions;
using Melretro.Pointbackup.Shared.SPWrappers;
using Melretro.Pointbackup.Shared.SPWrappers.Live;
using Melretro.Pointbackup.Soa.Wcf;
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;

namespace Melretro.Pointbackup.Application.ManagementModels
{
    /// <summary>
    /// The console's model of the farm it is connected to: cached farm data, and the questions
    /// it puts to the farm's management service.
    /// </summary>
    public sealed partial class ApplicationModel
    {
        #region Fields

        /// <summary>
        /// The console talks to the management service over WCF (SoaProviderType.WCF).
        /// </summary>
        private readonly ISoaProvider soaProvider = new WcfBroker();

        /// <summary>
        /// One client per management service endpoint, replaced once its channel is no longer open.
        /// </summary>
        private readonly Dictionary<Uri, ManagementServiceClient> managementServices = new Dictionary<Uri, ManagementServiceClient>();

        private readonly FarmConnection activeFarmConnection;
        private readonly TodayStatusModel todayStatusModel = new TodayStatusModel();

        // Per farm id.
        private readonly Dictionary<Guid, List<LivePBWebApplication>> farmWebApps = new Dictionary<Guid, List<LivePBWebApplication>>();
        private readonly Dictionary<Guid, List<LivePBServer>> allLiveServers = new Dictionary<Guid, List<LivePBServer>>();

        // Web applications of the active farm loaded with all their sites and webs, per web application id.
        private readonly Dictionary<Guid, LivePBWebApplication> populatedWebApps = new Dictionary<Guid, LivePBWebApplication>();

        // Backup set id to the id of the operation config that wrote it.
        private readonly Dictionary<Guid, Guid> backupSetOperationConfigIds = new Dictionary<Guid, Guid>();
        private readonly List<IBackupSetInfo> partialBackupSetList = new List<IBackupSetInfo>();
        private readonly List<IBackupSetInfo> vssBackupSetList = new List<IBackupSetInfo>();

        // Request id to the operation configs of its executions.
        private readonly Dictionary<Guid, List<OperationConfig>> requestExecutions = new Dictionary<Guid, List<OperationConfig>>();

        // Backup set id to the objects read from that partial backup set, per object id.
        private readonly Dictionary<Guid, Dictionary<Guid, PBSerializedObject>> partialBackupSetObjects = new Dictionary<Guid, Dictionary<Guid, PBSerializedObject>>();

        // Ids of the tree objects whose children are being loaded.
        private readonly ThreadSafeValue<HashSet<Guid>> loadingObjects;
        private readonly ThreadSafeValue<Dictionary<Guid, BackupSetLoadStatus>> backupSetLoadStatuses;

        // Last modification the management service reported for each search; null asks for full results.
        private DateTime? lastModifiedDateForAlerts;
        private DateTime? lastModifiedDateForOperations;
        private DateTime? lastModifiedDateForTodaysAlerts;
        private DateTime? lastModifiedDateForTodaysOperations;

        private volatile bool cancelGetAlerts;

        #endregion

        #region Constructors

        public ApplicationModel(FarmConnection activeFarmConnection)
        {
            this.activeFarmConnection = activeFarmConnection;
            loadingObjects = new ThreadSafeValue<HashSet<Guid>>(SyncRoot, new HashSet<Guid>());
            backupSetLoadStatuses = new ThreadSafeValue<Dictionary<Guid, BackupSetLoadStatus>>(SyncRoot, new Dictionary<Guid, BackupSetLoadStatus>());
            BackupSetFullControl = new Dictionary<Guid, bool>();
        }

        #endregion

        #region Properties

        public FarmConnection ActiveFarmConnection
        {
            get { return activeFarmConnection; }
        }

        /// <summary>
        /// The console's current view; it decides which alert types GetAlerts leaves out.
        /// </summary>
        public NavigationMode NavigationMode { get; set; }

        /// <summary>
        /// Set from another thread to make a running GetAlerts return null.
        /// </summary>
        public bool Cancel_GetAlerts
        {
            get { return cancelGetAlerts; }
            set { cancelGetAlerts = value; }
        }

        /// <summary>
        /// Whether the user has full control of each backup set, per backup set id.
        /// </summary>
        public Dictionary<Guid, bool> BackupSetFullControl { get; private set; }

        #endregion

        #region Management Service

        /// <summary>
        /// The management service of the active farm.
        /// </summary>
        private IManagementService GetManagementService()
        {
            return GetManagementService(activeFarmConnection.ManagementServiceEndpoint);
        }

        /// <summary>
        /// The management service at the endpoint. Throws PBException when it cannot be reached.
        /// </summary>
        private IManagementService GetManagementService(Uri managementServiceEndpoint)
        {
            lock (SyncRoot)
            {
                ManagementServiceClient service;
                if (managementServices.TryGetValue(managementServiceEndpoint, out service))
                {
                    if (((ICommunicationObject)service.Channel).State == CommunicationState.Opened)
                    {
                        return service;
                    }
                    // A faulted or closed channel is dropped and a new one opened.
                    managementServices.Remove(managementServiceEndpoint);
                    soaProvider.CleanUpRemoteChannel(service.Channel);
                }
                service = new ManagementServiceClient(soaProvider.GetServiceInstance<IManagementService>(new Uri[] { managementServiceEndpoint }));
                managementServices.Add(managementServiceEndpoint, service);
                return service;
            }
        }

        /// <summary>
        /// The condition that leaves out the alerts of the views other than the current one:
        /// the full farm view shows no partial operation alerts, the granular view no VSS
        /// operation alerts, and the configuration view only the service alerts.
        /// </summary>
        private SearchCondition CreateConditionForExcludedTypesByMode()
        {
            List<AlertType> excludedTypes = new List<AlertType>();
            if (NavigationMode != NavigationMode.FullFarm)
            {
                excludedTypes.Add(AlertType.VssOperation);
            }
            if (NavigationMode != NavigationMode.Granular)
            {
                excludedTypes.Add(AlertType.PartialOperation);
            }
            return new ExcludedAlertTypesSearchCondition(excludedTypes);
        }

        #endregion

        #region Partial Backup Sets

        /// <summary>
        /// Reads an object (web, list, folder, file or list item) of a partial backup set from
        /// &lt;backupSetRoot&gt;/&lt;backupSet&gt;/Objects/&lt;objectId&gt;, and keeps it until
        /// ClearCachedData. Returns null when the set has no such object.
        /// </summary>
        private PBSerializedObject GetPartialBackupSetObject(Guid backupSet, string backupSetRoot, Guid objectId)
        {
            Dictionary<Guid, PBSerializedObject> setObjects;
            PBSerializedObject pbObject;
            lock (SyncRoot)
            {
                if (!partialBackupSetObjects.TryGetValue(backupSet, out setObjects))
                {
                    setObjects = new Dictionary<Guid, PBSerializedObject>();
                    partialBackupSetObjects.Add(backupSet, setObjects);
                }
                if (setObjects.TryGetValue(objectId, out pbObject))
                {
                    return pbObject;
                }
            }

            string objectFile = Path.Combine(backupSetRoot, backupSet.ToString(), PartialBackupEngine.ObjectsFolderName, objectId.ToString());
            if (!File.Exists(objectFile))
            {
                return null;
            }
            using (FileStream stream = File.OpenRead(objectFile))
            {
                pbObject = SharedHelper.Convert<PBSerializedObject>(stream);
            }
            lock (SyncRoot)
            {
                setObjects[objectId] = pbObject;
            }
            return pbObject;
        }

        #endregion
    }
}
