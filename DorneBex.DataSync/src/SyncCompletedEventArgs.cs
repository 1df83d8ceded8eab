/*
 * Carries the outcome of a sync to async event handlers: a change count per table key, the
 * cancellation token, any error and the recovered attachment count.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace DorneBex.DataSync;

public class SyncCompletedEventArgs : SimpleAsyncEventArgs
{
    public SyncCompletedEventArgs(IReadOnlyDictionary<string, int> tableChanges, CancellationToken? token = null, Exception? error = null)
    {
        TableChanges = tableChanges;
        // A null token becomes CancellationToken.None, so handlers always get a usable token.
        Token = token ?? CancellationToken.None;
        Error = error;
    }

    public IReadOnlyDictionary<string, int> TableChanges { get; }

    public CancellationToken Token { get; }

    public Exception? Error { get; }

    public int RecoveredAttachmentCount { get; init; }
}
