using System;
using System.Runtime.Serialization;

namespace Melretro.Pointbackup.Shared.Service.SearchConditions
{
    /// <summary>
    /// A condition on the date a result was last added or changed on the management service.
    /// </summary>
    [Serializable]
    [DataContract]
    public class LastModifiedDateSearchCondition : DateSearchCondition
    {
        public LastModifiedDateSearchCondition(ConditionOperator conditionOperator, DateTime value)
            : base(conditionOperator, value)
        {
        }
    }
}
