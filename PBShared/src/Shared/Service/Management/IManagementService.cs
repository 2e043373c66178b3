using System;
using System.Collections.Generic;
using System.ServiceModel;
using Melretro.Pointbackup.Shared.Service.Management.Alerting;
using Melretro.Pointbackup.Shared.Service.SearchConditions;
using Melretro.Pointbackup.Shared.VSS;

namespace Melretro.Pointbackup.Shared.Service.Management
{
    /// <summary>
    /// Contract of the management service: the farm's permission and configuration questions,
    /// the alert settings and the alert search that the management console asks.
    /// </summary>
    [ServiceContract]
    public interface IManagementService : IServiceBase
    {
        /// <summary>
        /// Whether the user is an administrator of the management server.
        /// </summary>
        [OperationContract]
        bool IsUserLocalAdmin(string username);

        /// <summary>
        /// Whether the user is a farm administrator of the farm.
        /// </summary>
        [OperationContract]
        bool IsUserSPFarmAdmin(string username, Guid farmId);

        /// <summary>
        /// Whether a policy of the web application gives the user full control.
        /// </summary>
        [OperationContract]
        bool IsUserFullControlByPolicy(Guid webAppId, string webAppName, string username, Guid farmId);

        /// <summary>
        /// Whether the farm runs the server edition (MOSS) rather than the foundation edition.
        /// </summary>
        [OperationContract]
        bool IsLocalFarmMoss(Guid farmId);

        /// <summary>
        /// Size in bytes of each database component of the farm, keyed by component name.
        /// Components the farm does not know are left out.
        /// </summary>
        [OperationContract]
        Dictionary<string, long> RetrieveDatabasesSize(IList<VssComponent> databaseComponents, Guid farmId);

        /// <summary>
        /// The alert settings in use.
        /// </summary>
        [OperationContract]
        AlertConfig GetDefaultAlertConfig();

        /// <summary>
        /// Replaces the alert settings in use.
        /// </summary>
        [OperationContract]
        void SaveAlertConfig(AlertConfig alertConfig);

        /// <summary>
        /// Sends a test mail with the given settings; a failure comes back as a fault carrying
        /// the mail server's error.
        /// </summary>
        [OperationContract]
        void TestSmtpConnection(AlertConfig alertConfig);

        /// <summary>
        /// The alerts that meet every condition. fullResultsReturned is false when a
        /// last-modified condition limited the answer to the changes; newLastModifiedDate is
        /// the latest modification among the returned alerts (null when none came back).
        /// </summary>
        [OperationContract]
        List<SearchAlertResult> SearchAlertsForUI(List<SearchCondition> conditions, out bool fullResultsReturned, out DateTime? newLastModifiedDate);
    }
}
