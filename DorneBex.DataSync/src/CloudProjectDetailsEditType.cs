/*
 * Two kinds of project details edit; Update is zero, the default.
 */
namespace DorneBex.DataSync;

public enum CloudProjectDetailsEditType
{
    Update,
    RenameOnly
}
