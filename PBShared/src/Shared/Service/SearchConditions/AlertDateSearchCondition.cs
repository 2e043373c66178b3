using System;
using System.Runtime.Serialization;

namespace Melretro.Pointbackup.Shared.Service.SearchConditions
{
    /// <summary>
    /// A condition on the date an alert was raised.
    /// </summary>
    [Serializable]
    [DataContract]
    public class AlertDateSearchCondition : DateSearchCondition
    {
        public AlertDateSearchCondition(ConditionOperator conditionOperator, DateTime value)
            : base(conditionOperator, value)
        {
        }
    }
}
