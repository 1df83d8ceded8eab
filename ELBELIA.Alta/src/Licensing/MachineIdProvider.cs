using DorneBex.Core;
using Microsoft.Win32;

namespace ELBELIA.Alta.Licensing;

/// <summary>
/// Names this computer and its user to the licence service; the machine id is the Windows
/// installation's machine GUID (the computer name where there is none).
/// </summary>
public sealed class MachineIdProvider : IMachineIdProvider
{
    public string GetMachineId() =>
        (OperatingSystem.IsWindows() ? Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string : null)
        ?? Environment.MachineName;

    public string GetUserName() => Environment.UserName;

    public string GetDeviceName() => Environment.MachineName;
}
