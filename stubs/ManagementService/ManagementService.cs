// Stands in for the management service (a separate server that is not part of this code): the
// contract the console calls, answered from the farm data file and the alert store.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.ServiceModel;
using Melretro.Pointbackup.Shared.Service;
using Melretro.Pointbackup.Shared.Service.Management;
using Melretro.Pointbackup.Shared.Service.Management.Alerting;
using Melretro.Pointbackup.Shared.Service.SearchConditions;
using Melretro.Pointbackup.Shared.VSS;

namespace Stubs.ManagementService
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, IncludeExceptionDetailInFaults = true)]
    public class ManagementService : ServiceBase, IManagementService
    {
        public bool IsUserLocalAdmin(string username)
        {
            return FarmData.IsLocalAdmin(username);
        }

        public bool IsUserSPFarmAdmin(string username, Guid farmId)
        {
            return FarmData.IsFarmAdmin(farmId, username);
        }

        public bool IsUserFullControlByPolicy(Guid webAppId, string webAppName, string username, Guid farmId)
        {
            return FarmData.HasFullControlPolicy(farmId, webAppId, username);
        }

        public bool IsLocalFarmMoss(Guid farmId)
        {
            return FarmData.IsMoss(farmId);
        }

        public Dictionary<string, long> RetrieveDatabasesSize(IList<VssComponent> databaseComponents, Guid farmId)
        {
            Dictionary<string, long> farmSizes = FarmData.GetDatabaseSizes(farmId);
            Dictionary<string, long> sizes = new Dictionary<string, long>();
            foreach (VssComponent component in databaseComponents)
            {
                long size;
                if (farmSizes.TryGetValue(component.Name, out size))
                {
                    sizes[component.Name] = size;
                }
            }
            return sizes;
        }

        public AlertConfig GetDefaultAlertConfig()
        {
            return AlertStore.LoadConfig();
        }

        public void SaveAlertConfig(AlertConfig alertConfig)
        {
            AlertStore.SaveConfig(alertConfig);
        }

        /// <summary>
        /// Sends a test mail through the configured mail server. Its error comes back as the
        /// fault's message.
        /// </summary>
        public void TestSmtpConnection(AlertConfig alertConfig)
        {
            try
            {
                using (SmtpClient client = new SmtpClient(alertConfig.SmtpServer, alertConfig.SmtpPort))
                using (MailMessage message = new MailMessage(alertConfig.SenderAddress, alertConfig.RecipientAddresses,
                           "Test message", "This is a test message of the management service's alert settings."))
                {
                    client.Send(message);
                }
            }
            catch (Exception ex)
            {
                string reason = ex.Message;
                for (Exception inner = ex.InnerException; inner != null; inner = inner.InnerException)
                {
                    reason += " " + inner.Message;
                }
                throw new FaultException(reason);
            }
        }

        public List<SearchAlertResult> SearchAlertsForUI(List<SearchCondition> conditions, out bool fullResultsReturned, out DateTime? newLastModifiedDate)
        {
            IEnumerable<SearchAlertResult> alerts = AlertStore.LoadAlerts();
            fullResultsReturned = true;
            foreach (SearchCondition condition in conditions)
            {
                if (condition is AlertDateSearchCondition)
                {
                    DateSearchCondition dateCondition = (DateSearchCondition)condition;
                    alerts = alerts.Where(a => dateCondition.Matches(a.AlertDate));
                }
                else if (condition is LastModifiedDateSearchCondition)
                {
                    DateSearchCondition dateCondition = (DateSearchCondition)condition;
                    alerts = alerts.Where(a => dateCondition.Matches(a.LastModifiedDate));
                    fullResultsReturned = false;
                }
                else if (condition is RequestFarmIdSearchCondition)
                {
                    Guid farmId = ((RequestFarmIdSearchCondition)condition).FarmId;
                    alerts = alerts.Where(a => a.FarmId == farmId);
                }
                else if (condition is ExcludedAlertTypesSearchCondition)
                {
                    List<AlertType> excludedTypes = ((ExcludedAlertTypesSearchCondition)condition).ExcludedTypes;
                    alerts = alerts.Where(a => !excludedTypes.Contains(a.AlertType));
                }
                else
                {
                    throw new FaultException("Unknown search condition " + condition);
                }
            }
            List<SearchAlertResult> results = alerts.OrderBy(a => a.AlertDate).ToList();
            newLastModifiedDate = results.Count > 0 ? results.Max(a => a.LastModifiedDate) : (DateTime?)null;
            return results;
        }
    }
}
