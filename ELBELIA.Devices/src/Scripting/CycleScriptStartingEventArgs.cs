/*
 * Start notification for a cycle script, identifying the cycle script type and the observer it
 * runs for.
 */
namespace ELBELIA.Devices.Scripting
{
    public class CycleScriptStartingEventArgs : ScriptStartingEventArgs
    {
        public CycleScriptStartingEventArgs(CycleScriptType cycleScriptType, int observer)
        {
            ScriptType = cycleScriptType;
            Observer = observer;
        }

        public int Observer { get; }

        public CycleScriptType ScriptType { get; }
    }
}
