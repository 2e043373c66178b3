using System;
using System.Runtime.Serialization;

namespace Melretro.Pointbackup.Shared.Service.SearchConditions
{
    /// <summary>
    /// One condition of a search on the management service. A search returns what meets all of
    /// its conditions.
    /// </summary>
    [Serializable]
    [DataContract]
    [KnownType(typeof(AlertDateSearchCondition))]
    [KnownType(typeof(LastModifiedDateSearchCondition))]
    [KnownType(typeof(RequestFarmIdSearchCondition))]
    [KnownType(typeof(ExcludedAlertTypesSearchCondition))]
    public abstract class SearchCondition
    {
    }
}
