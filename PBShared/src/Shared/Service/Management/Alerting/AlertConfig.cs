using System;
using System.Runtime.Serialization;

namespace Melretro.Pointbackup.Shared.Service.Management.Alerting
{
    /// <summary>
    /// How the management service mails its alerts.
    /// </summary>
    [Serializable]
    [DataContract]
    public class AlertConfig
    {
        /// <summary>
        /// Host name of the mail (SMTP) server.
        /// </summary>
        [DataMember]
        public string SmtpServer { get; set; }

        [DataMember]
        public int SmtpPort { get; set; }

        [DataMember]
        public string SenderAddress { get; set; }

        /// <summary>
        /// One or more addresses, separated by commas.
        /// </summary>
        [DataMember]
        public string RecipientAddresses { get; set; }
    }
}
