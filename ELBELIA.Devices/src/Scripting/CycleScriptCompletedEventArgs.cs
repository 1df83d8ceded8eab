/*
 * Completion data for a cycle script. It adds the cycle script type and the observer number to the
 * status, error code or exception that the base class carries.
 */
using System;

namespace ELBELIA.Devices.Scripting
{
    public class CycleScriptCompletedEventArgs : ScriptCompletedEventArgs
    {
        /// <summary>
        /// Each constructor hands the status and error details to the matching base constructor and
        /// records the same two cycle fields.
        /// </summary>
        public CycleScriptCompletedEventArgs(CycleScriptType cycleScriptType, int observer, DeviceScriptStatus scriptStatus, int errorCode) : base(scriptStatus, errorCode)
        {
            ScriptType = cycleScriptType;
            Observer = observer;
        }

        public CycleScriptCompletedEventArgs(CycleScriptType cycleScriptType, int observer, DeviceScriptStatus scriptStatus, Exception exception)
            : base(scriptStatus, exception)
        {
            ScriptType = cycleScriptType;
            Observer = observer;
        }

        public CycleScriptCompletedEventArgs(CycleScriptType cycleScriptType, int observer, DeviceScriptStatus scriptStatus) : base(scriptStatus)
        {
            ScriptType = cycleScriptType;
            Observer = observer;
        }

        public int Observer { get; }

        public CycleScriptType ScriptType { get; }
    }
}
