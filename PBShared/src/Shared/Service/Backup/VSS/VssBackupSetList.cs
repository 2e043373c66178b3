using System;
using System.Collections.Generic;

namespace Melretro.Pointbackup.Shared.Service.Backup.VSS
{
    /// <summary>
    /// The VSS backup sets found under a backup set root.
    /// </summary>
    [Serializable]
    public class VssBackupSetList : List<VssBackupSet>
    {
        public VssBackupSetList(int capacity)
            : base(capacity)
        {
        }
    }
}
