/*
 * Pairs a script's name and path with its validation result; the constructor sets all three
 * without null checks, and they stay mutable afterwards.
 */
using ELBELIA.Devices.Scripting;

namespace ELBELIA.Devices.Scripting
{
    public class ScriptValidationItem
    {
        public ScriptValidationItem(string scriptName, string scriptPath, ScriptValidationResult result)
        {
            this.ScriptName = scriptName;
            this.ScriptPath = scriptPath;
            this.Result = result;
        }

        public ScriptValidationResult Result { get; set; }
        public string ScriptName { get; set; }
        public string ScriptPath { get; set; }
    }
}
