/*
 * Async event arguments that pass a synchronization session on to event handlers.
 */
using DorneBex.DataSync;

namespace ELBELIA.Alta
{
    public class SynchronizationSessionEventArgs : AsyncEventArgs
    {
        public SynchronizationSessionEventArgs(ISynchronizationSession session)
        {
            Session = session;
        }

        public ISynchronizationSession Session { get; }
    }
}
