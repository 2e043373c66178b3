using System;
using System.Runtime.Serialization;

namespace Melretro.Pointbackup.Shared.Service.SearchConditions
{
    /// <summary>
    /// Keeps only what the requests of one farm produced.
    /// </summary>
    [Serializable]
    [DataContract]
    public class RequestFarmIdSearchCondition : SearchCondition
    {
        public RequestFarmIdSearchCondition(Guid farmId)
        {
            FarmId = farmId;
        }

        [DataMember]
        public Guid FarmId { get; private set; }
    }
}
