// Stands in for the management service (a separate server that is not part of this code): its
// alert settings and the alerts it was given, kept in two files of the data folder. The backup
// services' alerts reach the real service through its repository; here they are written to
// alerts.xml.
//
// alerts.xml:      <alerts><alert id="GUID" farm="GUID" type="VssOperation|PartialOperation|Service"
//                         date="UTC xs:dateTime" modified="UTC xs:dateTime">message</alert>...</alerts>
//                  (modified may be left out: it is then the alert's date)
// alertconfig.xml: <alertConfig smtpServer="HOST" smtpPort="25" sender="ADDRESS" recipients="ADDRESS,..." />
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Melretro.Pointbackup.Shared.Service.Management.Alerting;

namespace Stubs.ManagementService
{
    public static class AlertStore
    {
        private static readonly object _Lock = new object();

        private static string AlertsFile
        {
            get { return Path.Combine(ManagementServiceHost.DataFolder, "alerts.xml"); }
        }

        private static string ConfigFile
        {
            get { return Path.Combine(ManagementServiceHost.DataFolder, "alertconfig.xml"); }
        }

        /// <summary>
        /// The alerts of alerts.xml, read afresh on every search so that alerts written to it
        /// while the service runs are found.
        /// </summary>
        public static List<SearchAlertResult> LoadAlerts()
        {
            lock (_Lock)
            {
                if (!File.Exists(AlertsFile))
                {
                    return new List<SearchAlertResult>();
                }
                return XDocument.Load(AlertsFile).Root.Elements("alert").Select(a => new SearchAlertResult
                {
                    Id = (Guid)a.Attribute("id"),
                    FarmId = (Guid)a.Attribute("farm"),
                    AlertType = (AlertType)Enum.Parse(typeof(AlertType), (string)a.Attribute("type")),
                    AlertDate = ((DateTime)a.Attribute("date")).ToUniversalTime(),
                    LastModifiedDate = ((DateTime?)a.Attribute("modified") ?? (DateTime)a.Attribute("date")).ToUniversalTime(),
                    Message = a.Value
                }).ToList();
            }
        }

        /// <summary>
        /// The saved settings; before any are saved, a local mail server on port 25.
        /// </summary>
        public static AlertConfig LoadConfig()
        {
            lock (_Lock)
            {
                if (!File.Exists(ConfigFile))
                {
                    return new AlertConfig { SmtpServer = "localhost", SmtpPort = 25 };
                }
                XElement config = XDocument.Load(ConfigFile).Root;
                return new AlertConfig
                {
                    SmtpServer = (string)config.Attribute("smtpServer"),
                    SmtpPort = (int)config.Attribute("smtpPort"),
                    SenderAddress = (string)config.Attribute("sender"),
                    RecipientAddresses = (string)config.Attribute("recipients")
                };
            }
        }

        public static void SaveConfig(AlertConfig alertConfig)
        {
            lock (_Lock)
            {
                new XElement("alertConfig",
                    new XAttribute("smtpServer", alertConfig.SmtpServer ?? string.Empty),
                    new XAttribute("smtpPort", alertConfig.SmtpPort),
                    new XAttribute("sender", alertConfig.SenderAddress ?? string.Empty),
                    new XAttribute("recipients", alertConfig.RecipientAddresses ?? string.Empty)).Save(ConfigFile);
            }
        }
    }
}
