using System.Collections.Generic;

namespace MOCommunicator
{
    /// <summary>
    /// Action to apply to a permission; NoChange leaves it unchanged.
    /// </summary>
    public enum PermissionAction
    {
        Add,
        Remove,
        Update,
        NoChange
    }

    /// <summary>
    /// One change to bring an item's destination grants in line with the mapped source grants; Id
    /// is the destination permission to update or remove.
    /// </summary>
    public class PermissionDiff
    {
        public PermissionAction Action { get; set; }
        public string UserId { get; set; }
        public List<string> Roles { get; set; }
        public string Id { get; set; }
    }

    /// <summary>
    /// Users that get the same roles, granted in one invite.
    /// </summary>
    public class RoleGroup
    {
        public List<string> Roles { get; set; }
        public List<string> UserIds { get; set; }
    }
}
