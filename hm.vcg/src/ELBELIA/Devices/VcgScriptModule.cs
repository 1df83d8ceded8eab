using IronPython.Runtime;

// Registers the H2 control module as the "vcg" module that the H2 device script header imports
// ("from vcg import *"); it becomes importable once this assembly is loaded into the script runtime.
[assembly: PythonModule("vcg", typeof(ELBELIA.Devices.H2PythonControlModule))]
