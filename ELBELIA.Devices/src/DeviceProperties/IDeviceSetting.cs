/*
 * Writable device property whose value is set either synchronously or asynchronously, with
 * SettingSaved and SettingError events and a call that waits, up to a timeout, for the next
 * received value.
 */
using DorneBex.Core.Units;
using System;
using System.Threading.Tasks;
namespace ELBELIA.Devices.DeviceProperties;

public interface IDeviceSetting : IDeviceProperty
{
    event EventHandler? SettingError;

    event EventHandler? SettingSaved;

    ValueTask SetValueAsync(object? value);

    void SetValue(object? value);

    Task WaitForValueReceivedEvent(TimeSpan timeout);
}
