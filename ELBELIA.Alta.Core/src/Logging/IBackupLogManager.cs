/*
 * Holds the current backup log and raises LoggerChanged when it changes.
 */
using System;

namespace ELBELIA.Alta.Logging
{
    public interface IBackupLogManager
    {
        IBackupLog Logger { get; }
        event EventHandler LoggerChanged;
    }
}
