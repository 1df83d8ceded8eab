/*
 * Carries one decoded line of module debug text to DebugStreamDataReceived subscribers.
 */
using System;

namespace ELBELIA.Devices.VCG.Commands
{
    public sealed class ModuleDebugStreamDataEventArgs : EventArgs
    {
        public ModuleDebugStreamDataEventArgs(string debugData)
        {
            DebugData = debugData;
        }

        public string DebugData { get; }
    }
}
