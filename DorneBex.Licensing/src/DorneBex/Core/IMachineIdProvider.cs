/*
 * Contract for reading the machine identifier, user name and device name as strings.
 */
namespace DorneBex.Core;

public interface IMachineIdProvider
{
    string GetMachineId();
    string GetUserName();
    string GetDeviceName();
}
