/*
 * Start notification for a device-level script, carrying only the device script type that is
 * starting.
 */
namespace ELBELIA.Devices.Scripting
{
    public class DeviceScriptStartingEventArgs : ScriptStartingEventArgs
    {
        public DeviceScriptStartingEventArgs(DeviceScriptType cycleScriptType)
        {
            DeviceScriptType = cycleScriptType;
        }

        public DeviceScriptType DeviceScriptType { get; }
    }
}
