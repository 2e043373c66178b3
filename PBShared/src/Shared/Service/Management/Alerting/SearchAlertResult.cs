using System;
using System.Runtime.Serialization;

namespace Melretro.Pointbackup.Shared.Service.Management.Alerting
{
    /// <summary>
    /// One alert as the alert search returns it. Dates are UTC.
    /// </summary>
    [Serializable]
    [DataContract]
    public class SearchAlertResult
    {
        [DataMember]
        public Guid Id { get; set; }

        /// <summary>
        /// The farm whose request raised the alert.
        /// </summary>
        [DataMember]
        public Guid FarmId { get; set; }

        [DataMember]
        public AlertType AlertType { get; set; }

        [DataMember]
        public DateTime AlertDate { get; set; }

        /// <summary>
        /// When the alert was last added or changed on the management service.
        /// </summary>
        [DataMember]
        public DateTime LastModifiedDate { get; set; }

        [DataMember]
        public string Message { get; set; }
    }
}
