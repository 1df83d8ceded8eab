/*
 * Exposes a per-async-flow cancellation token to scripts; ScriptGlobalsUpdater sets it, and flows
 * that never set it read CancellationToken.None.
 */
using System.Threading;

namespace ELBELIA.Devices.Scripting
{
    public static class ScriptGlobals
    {
        internal static AsyncLocal<CancellationToken> AsyncLocalCancellationToken = new AsyncLocal<CancellationToken>();

        public static CancellationToken CancellationToken => AsyncLocalCancellationToken.Value;
    }
}
