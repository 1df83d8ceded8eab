/*
 * Base completion data for a script run: the final status plus either a numeric error code or an
 * exception. Handlers can set Abort and can overwrite ErrorCode and ScriptStatus.
 */
using System;

namespace ELBELIA.Devices.Scripting
{
    public class ScriptCompletedEventArgs : AsyncEventArgs
    {
        public ScriptCompletedEventArgs(DeviceScriptStatus scriptStatus, int errorCode)
        {
            ScriptStatus = scriptStatus;
            ErrorCode = errorCode;
        }

        /// <summary>
        /// Completion by exception always sets ErrorCode to 0.
        /// </summary>
        public ScriptCompletedEventArgs(DeviceScriptStatus scriptStatus, Exception exception) : this(scriptStatus, 0)
        {
            Exception = exception;
        }

        public ScriptCompletedEventArgs(DeviceScriptStatus scriptStatus) : this(scriptStatus, 0)
        {
        }

        public bool Abort { get; set; }

        public int ErrorCode { get; set; }

        public Exception Exception { get; }

        public DeviceScriptStatus ScriptStatus { get; set; }
    }
}
