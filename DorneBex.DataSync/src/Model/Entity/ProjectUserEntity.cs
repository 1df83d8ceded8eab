/*
 * Represents a synced project user whose role arrives as free text and is turned into a Role value
 * only when read through IProjectUser.
 */
using Microsoft.Datasync.Client;

namespace DorneBex.DataSync.Model.Entity;

using UserRole = Role;

[DataTable("uinta_user")]
internal record ProjectUserEntity(string Id, string Name, string Email, string? Role = null) :
  UintaEntityBase(UintaDataType.ProjectUser, Id),
  IProjectUser
{
  Role IProjectUser.Role => ConvertToEnum(Role);

  internal ProjectUserEntity() : this(string.Empty, string.Empty, string.Empty) { }

  private static Role ConvertToEnum(string? role)
  {
    if (role != null && Enum.TryParse<Role>(role, out var parsed))
    {
      return parsed;
    }

    // Handles text that exact-case parsing rejects: "admin" lowercases to match Admin, and null or
    // unmatched text gives the default Role.
    return role?.ToLowerInvariant().Trim() switch
    {
      "admin" => UserRole.Admin,
      "1" => UserRole.Admin,
      "owner" => UserRole.Owner,
      "2" => UserRole.Owner,
      "editor" => UserRole.Editor,
      "viewer" => UserRole.Viewer,
      "writer" => UserRole.Writer,
      _ => default,
    };
  }
};
