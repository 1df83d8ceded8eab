/*
 * Event data with a settable Cancel flag that stays false until a handler sets it.
 */
using ELBELIA.Devices.Scripting;

namespace ELBELIA.Devices.Scripting
{
    public class ScriptStartingEventArgs : AsyncEventArgs
    {
        public bool Cancel { get; set; }
    }
}
