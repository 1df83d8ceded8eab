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
}
