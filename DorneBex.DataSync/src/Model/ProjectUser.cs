/*
 * Wraps an IProjectUser entity and forwards its email, name and role, replacing the entity when
 * OnUpdate receives a different one.
 */
using DorneBex.DataSync.Model.Entity;
using System;

namespace DorneBex.DataSync.Model;

public sealed record ProjectUser : UintaObject, IProjectUser
{
    private IProjectUser _projectUserEntity;

    public ProjectUser(IProjectUser entity): base(entity.EntityType, entity.Id)
    {
        _projectUserEntity = entity;
    }

    public ProjectUser(string id, string username, string email, Role role): base(UintaDataType.ProjectUser, id)
    {
        // The role is handed to the entity as its string name.
        _projectUserEntity = new ProjectUserEntity(id, username, email, role.ToString());
    }

    internal override bool OnUpdate(UintaEntityBase entity, ICachedDataStorage storage)
    {
        var newEntity = (IProjectUser)entity;
        // Both sides are typed as the interface, so this compares references and any newly
        // delivered entity object counts as a change.
        if (newEntity != _projectUserEntity)
        {
            _projectUserEntity = newEntity;
            return true;
        }
        return false;
    }

    public string Email => _projectUserEntity.Email;

    public string Name => _projectUserEntity.Name;

    public Role Role => _projectUserEntity.Role;

    /// <summary>
    /// Builds a new admin user on each access from the current OS user name and machine name.
    /// </summary>
    public static IProjectUser LocalUser => new ProjectUser("local_" + Environment.UserName, Environment.UserName, "@" + Environment.MachineName, Role.Admin);

    internal override bool AllExistingRelatedObjectsAreActive => true;
}
