namespace DorneBex.DataSync;

public enum Role
{
    /// <summary>
    /// Unassigned is 0, so a default Role means no role was given; the numeric order does not rank
    /// privilege.
    /// </summary>
    Unassigned,
    Admin,
    Owner,
    Editor,
    Viewer,
    Writer,
    /// <summary>
    /// A user the project no longer lets in; the stored role is looked up again when such a user opens it.
    /// </summary>
    Blocked,
    /// <summary>
    /// A user invited to a copied project who has not joined it.
    /// </summary>
    Invitee,
}
