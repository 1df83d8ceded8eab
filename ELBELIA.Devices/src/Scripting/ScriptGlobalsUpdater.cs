using System.Threading;

namespace ELBELIA.Devices.Scripting
{
    /// <summary>
    /// Sets the global values for Scripts to use.
    /// </summary>
    /// <remarks>Global values can be used in a script by invoking a property on ScriptGlobals, for example, ELBELIA.Devices.Scripting.ScriptGlobals.CancellationToken</remarks>
    public static class ScriptGlobalsUpdater
    {
        public static void SetCancellationToken(CancellationToken cancellationToken)
        {
            // Call on the flow that runs the script; the value flows to code started afterwards,
            // not back to an async caller.
            ScriptGlobals.AsyncLocalCancellationToken.Value = cancellationToken;
        }
    }
}
