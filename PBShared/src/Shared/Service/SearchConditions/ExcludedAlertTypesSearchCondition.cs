/*
 * A search condition naming the alert types to leave out of the results.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Melretro.Pointbackup.Shared.Service.Management.Alerting;

namespace Melretro.Pointbackup.Shared.Service.SearchConditions
{
    /// <summary>
    /// Leaves out the alerts of the given types.
    /// </summary>
    [Serializable]
    [DataContract]
    public class ExcludedAlertTypesSearchCondition : SearchCondition
    {
        public ExcludedAlertTypesSearchCondition(IEnumerable<AlertType> excludedTypes)
        {
            // The sequence is copied, so later changes to the caller's collection do not alter the
            // condition. A null argument makes the List constructor throw ArgumentNullException.
            ExcludedTypes = new List<AlertType>(excludedTypes);
        }

        [DataMember]
        public List<AlertType> ExcludedTypes { get; private set; }
    }
}
