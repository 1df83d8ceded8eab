/*
 * Base device that requires a script runner and cancels that runner's scripts when the device is
 * disabled.
 */
using System;
using System.Threading.Tasks;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Scripting;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices
{
    public abstract class ScriptedDevice : Device, IScriptedDevice
    {
        protected ScriptedDevice(IDeviceScriptRunner scriptRunner, ILoggerFactory loggerFactory)
            : base(loggerFactory)
        {
            // Null is rejected here, and the property is get-only, so ScriptRunner stays set for
            // the device's life.
            ScriptRunner = scriptRunner ?? throw new ArgumentNullException(nameof(scriptRunner));
        }

        public IDeviceScriptRunner ScriptRunner { get; }

        protected override Task DisableDevice()
        {
            // Returns the cancellation task so the disable path can await script cancellation.
            return ScriptRunner?.CancelScripts() ?? Task.CompletedTask;
        }
    }
}
