using IronPython.Runtime;

// Registers the script utilities as the "scriptutil" module that device script headers import
// ("from scriptutil import *"); the module becomes importable once this assembly is loaded into
// the script runtime.
[assembly: PythonModule("scriptutil", typeof(ELBELIA.Devices.Scripting.ScriptUtilitiesModule))]
