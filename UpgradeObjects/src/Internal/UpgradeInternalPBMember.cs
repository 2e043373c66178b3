using System;
using System.Collections.Generic;

namespace UpgradeObjects.Internal
{
    /// <summary>
    /// Base of the upgrade copies of users and groups.
    /// </summary>
    [Serializable]
    public abstract class UpgradeInternalPBMember
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Upgrade copy of a user.
    /// </summary>
    [Serializable]
    public class UpgradeInternalPBUser : UpgradeInternalPBMember
    {
        public string Email { get; set; }
        public bool IsSiteAdmin { get; set; }
        public string LoginName { get; set; }
        public string Notes { get; set; }
        public string Sid { get; set; }
    }

    /// <summary>
    /// Upgrade copy of a group. Owner is a user or a group, possibly the group itself.
    /// </summary>
    [Serializable]
    public class UpgradeInternalPBGroup : UpgradeInternalPBMember
    {
        public bool AllowMembersEditMembership { get; set; }
        public bool AllowRequestToJoinLeave { get; set; }
        public bool AutoAcceptRequestToJoinLeave { get; set; }
        public string Description { get; set; }
        public bool OnlyAllowMembersViewMembership { get; set; }
        public UpgradeInternalPBMember Owner { get; set; }
        public string RequestToJoinLeaveEmailSetting { get; set; }
        public List<UpgradeInternalPBUser> Users { get; set; }
    }

    /// <summary>
    /// Upgrade copy of a role assignment: the member is kept as its id and name.
    /// </summary>
    [Serializable]
    public class UpgradeInternalPBRoleAssignment
    {
        public int MemberId { get; set; }
        public string MemberName { get; set; }
        public Guid Parent { get; set; }
        public List<UpgradeInternalPBRoleDefinition> RoleDefinitionBindings { get; set; }
    }

    /// <summary>
    /// Upgrade copy of a role definition. Enums are carried as their integer values.
    /// </summary>
    [Serializable]
    public class UpgradeInternalPBRoleDefinition
    {
        public long BasePermissions { get; set; }
        public string Description { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
        public int Order { get; set; }
        public int RoleType { get; set; }
    }
}
