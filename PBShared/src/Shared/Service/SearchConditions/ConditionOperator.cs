namespace Melretro.Pointbackup.Shared.Service.SearchConditions
{
    /// <summary>
    /// How a searched value is compared with the value of a condition.
    /// </summary>
    public enum ConditionOperator
    {
        GreaterThan,
        GreaterThanOrEqual,
        LessThanOrEqual
    }
}
