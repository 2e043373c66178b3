using System;

namespace Melretro.Pointbackup.Shared.VSS
{
    /// <summary>
    /// How a component is backed up in an operation: the type of backup to do, and for a
    /// differential the backup stamp of the last full backup.
    /// </summary>
    [Serializable]
    public class FullBackupSet
    {
        public FullBackupSet(VssBackupType vssBackupTypeToDo, string backupStamp)
        {
            VssBackupTypeToDo = vssBackupTypeToDo;
            BackupStamp = backupStamp;
        }

        public VssBackupType VssBackupTypeToDo { get; private set; }

        public string BackupStamp { get; private set; }

        /// <summary>
        /// Why a differential was escalated to a full backup, or null.
        /// </summary>
        public BackupEscalationInfo BackupEscalationData { get; set; }
    }

    /// <summary>
    /// Why a component's backup was escalated to a full backup, and the message that reports it.
    /// </summary>
    [Serializable]
    public class BackupEscalationInfo
    {
        public BackupEscalationInfo(BackupEscalationReason escalationReason, string escalationReasonMessage)
        {
            EscalationReason = escalationReason;
            EscalationReasonMessage = escalationReasonMessage;
        }

        public BackupEscalationReason EscalationReason { get; private set; }

        public string EscalationReasonMessage { get; private set; }
    }

    /// <summary>
    /// Reasons to back up a component in full when a differential was asked for.
    /// </summary>
    public enum BackupEscalationReason
    {
        NoEscalation,
        NoLastFullBackupSet,
        ComponentNotInLastFullBackupSet
    }
}
