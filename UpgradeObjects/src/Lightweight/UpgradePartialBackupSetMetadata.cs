using System;
using System.Collections.Generic;

namespace UpgradeObjects.Lightweight
{
    /// <summary>
    /// The metadata of a partial backup set written by the earlier release.
    /// </summary>
    [Serializable]
    public class UpgradePartialBackupSetMetadata
    {
        public RestoreModel.OperationStatusEnum OperationStatus { get; set; }
        public UpgradePartialBackupOperationData OperationData { get; set; }
    }

    /// <summary>
    /// What the partial backup operation covered: when it ran and the site collections it backed
    /// up (each stored in the set with its webs).
    /// </summary>
    [Serializable]
    public class UpgradePartialBackupOperationData
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public List<Guid> Sites { get; set; }
    }
}
