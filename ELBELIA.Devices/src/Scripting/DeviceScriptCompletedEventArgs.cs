/*
 * Completion data for a device-level script. It adds the device script type to the base status,
 * error code and exception.
 */
using System;

namespace ELBELIA.Devices.Scripting
{
    public class DeviceScriptCompletedEventArgs : ScriptCompletedEventArgs
    {
        public DeviceScriptCompletedEventArgs(DeviceScriptType deviceScriptType, DeviceScriptStatus scriptStatus,
            int errorCode)
            : base(scriptStatus, errorCode)
        {
            ScriptStatus = scriptStatus;
            ErrorCode = errorCode;
            DeviceScriptType = deviceScriptType;
        }

        public DeviceScriptCompletedEventArgs(DeviceScriptType deviceScriptType, DeviceScriptStatus scriptStatus, Exception exception)
            : base(scriptStatus, exception)
        {
            ScriptStatus = scriptStatus;
            // With an exception the error code is 0, the same value the base exception constructor
            // sets.
            ErrorCode = 0;
            DeviceScriptType = deviceScriptType;
        }

        /// <summary>
        /// Without error details it chains to the error-code constructor with 0, so Exception stays
        /// null.
        /// </summary>
        public DeviceScriptCompletedEventArgs(DeviceScriptType deviceScriptType, DeviceScriptStatus scriptStatus) : this(deviceScriptType, scriptStatus, 0)
        {
        }

        public DeviceScriptType DeviceScriptType { get; }
    }
}
