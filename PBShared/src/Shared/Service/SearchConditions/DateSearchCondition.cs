using System;
using System.Runtime.Serialization;

namespace Melretro.Pointbackup.Shared.Service.SearchConditions
{
    /// <summary>
    /// A condition on a date: the searched date compared with Value by Operator.
    /// </summary>
    [Serializable]
    [DataContract]
    public abstract class DateSearchCondition : SearchCondition
    {
        protected DateSearchCondition(ConditionOperator conditionOperator, DateTime value)
        {
            Operator = conditionOperator;
            Value = value;
        }

        [DataMember]
        public ConditionOperator Operator { get; private set; }

        [DataMember]
        public DateTime Value { get; private set; }

        /// <summary>
        /// Whether the date meets the condition. Both dates are compared as UTC.
        /// </summary>
        public bool Matches(DateTime date)
        {
            int comparison = date.ToUniversalTime().CompareTo(Value.ToUniversalTime());
            switch (Operator)
            {
                case ConditionOperator.GreaterThan:
                    return comparison > 0;
                case ConditionOperator.GreaterThanOrEqual:
                    return comparison >= 0;
                default:
                    return comparison <= 0;
            }
        }
    }
}
