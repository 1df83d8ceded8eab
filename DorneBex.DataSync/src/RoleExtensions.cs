/*
 * Maps each Role to its Permissions flags and offers checks built on that mapping. Role values
 * outside the switch throw ArgumentOutOfRangeException, and FromString parses a role name while
 * ignoring case.
 */
using System;
using System.Linq;

namespace DorneBex.DataSync
{
    public static class RoleExtensions
    {
        /// <summary>
        /// HasFlag with a combined value needs every bit, so ReadAnyRecord | WriteAnyRecord passes
        /// for Editor but fails for Viewer.
        /// </summary>
        public static bool HasPermission(this Role role, Permissions permission) => role.GetPermissions().HasFlag(permission);
        public static bool CanEditTemplate(this Role role) => role.GetPermissions().HasFlag(Permissions.WriteTemplate);
        public static Permissions GetPermissions(this Role role) => role switch
        {
            Role.Unassigned => Permissions.None,
            Role.Admin => Permissions.WriteProject,
            Role.Owner => Permissions.All,
            Role.Editor => Permissions.ReadAnyRecord | Permissions.WriteAnyRecord,
            Role.Viewer => Permissions.ReadAnyRecord,
            Role.Writer => Permissions.ReadOwnData | Permissions.WriteOwnData,
            Role.Blocked or Role.Invitee => Permissions.None,
            _ => throw new ArgumentOutOfRangeException(nameof(role), role, null)
        };

        /// <summary>
        /// Enum.Parse throws on a name that is not a Role member.
        /// </summary>
        public static Role FromString(string stringRole) => (Role) Enum.Parse(typeof(Role), stringRole, true);
    }
}
