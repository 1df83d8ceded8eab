/*
 * Stages of an attachment migration, each pinned to an integer.
 */
namespace DorneBex.DataSync;

public enum AttachmentMigrationStatus
{
    WaitingOnStart = 0,
    Started = 1,
    Running = 2,
    Completed = 3,
    Failed = 4,
}
