// Stand-in for the earlier release's data model (outside code that cannot be had): the members
// that the upgrade helper reads from a 1.1 backup set.

using System;
using System.Collections.Generic;

namespace Melretro.Pointbackup.Service.Backup.Partial.InternalSPWrappers
{
    /// <summary>
    /// Base of users and groups.
    /// </summary>
    [Serializable]
    public abstract class InternalPBMember
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// A user.
    /// </summary>
    [Serializable]
    public class InternalPBUser : InternalPBMember
    {
        public string Email { get; set; }
        public bool IsSiteAdmin { get; set; }
        public string LoginName { get; set; }
        public string Notes { get; set; }
        public string Sid { get; set; }
    }

    /// <summary>
    /// A group. Owner is a user or a group, possibly the group itself.
    /// </summary>
    [Serializable]
    public class InternalPBGroup : InternalPBMember
    {
        public bool AllowMembersEditMembership { get; set; }
        public bool AllowRequestToJoinLeave { get; set; }
        public bool AutoAcceptRequestToJoinLeave { get; set; }
        public string Description { get; set; }
        public bool OnlyAllowMembersViewMembership { get; set; }
        public InternalPBMember Owner { get; set; }
        public string RequestToJoinLeaveEmailSetting { get; set; }
        public List<InternalPBUser> Users { get; set; } = new List<InternalPBUser>();
    }

    /// <summary>
    /// A role assignment of a user or a group.
    /// </summary>
    [Serializable]
    public class InternalPBRoleAssignment
    {
        public InternalPBMember Member { get; set; }
        public Guid Parent { get; set; }
        public List<InternalPBRoleDefinition> RoleDefinitionBindings { get; set; } = new List<InternalPBRoleDefinition>();
    }

    /// <summary>
    /// A role definition.
    /// </summary>
    [Serializable]
    public class InternalPBRoleDefinition
    {
        public SPBasePermissions BasePermissions { get; set; }
        public string Description { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
        public int Order { get; set; }
        public SPRoleType RoleType { get; set; }
    }
}
