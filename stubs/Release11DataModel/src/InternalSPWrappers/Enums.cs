// Stand-in for the earlier release's data model (outside code that cannot be had): the server
// enums that its objects carry. The upgrade keeps only their integer values, so no members are
// declared.

namespace Melretro.Pointbackup.Service.Backup.Partial.InternalSPWrappers
{
    public enum SPUrlZone { }
    public enum WebAnonymousState { }
    public enum WebASPXPageIndexMode { }
    public enum SPBasePermissions : ulong { }
    public enum SPListTemplateType { }
    public enum SPBaseType { }
    public enum DefaultItemOpen { }
    public enum DraftVisibilityType { }
    public enum SPViewScope { }
    public enum SPFileSystemObjectType { }
    public enum SPRoleType { }
    public enum SPModerationStatusType { }
    public enum SPFieldType { }
    public enum SPEventReceiverType { }
    public enum SPEventHostType { }
    public enum SPAlertFrequency { }
    public enum SPAlertType { }
    public enum SPEventType { }
    public enum SPAlertStatus { }
}
