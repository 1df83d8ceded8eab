/*
 * Emulates a module interface in memory: address, serial and firmware version are plain
 * properties, and each operation only waits a fixed time before returning or storing a value. A
 * firmware update replays a timed sequence of progress events instead of talking to hardware.
 */
using System.Collections.Immutable;

using ELBELIA.Devices.Firmware;
using ELBELIA.Devices.VCG.Commands;

namespace ELBELIA.ServiceApp;

public class EmulatedModuleInterface : IModuleInterface
{

    public EmulatedModuleInterface(byte address, string serial, Version firmwareVersion)
    {
        Address = address;
        Serial = serial;
        FirmwareVersion = firmwareVersion;
    }
    
    public byte Address { get; set; }
    public Version FirmwareVersion { get; set; }
    public bool InBootLoader { get; set; }
    public string Serial { get; set; }
    
    public event EventHandler<VcgFirmwareUpdateProgressEventArgs>? FirmwareUpdateProgressChanged;

    /// <summary>
    /// Returns the stored version after a 100 ms delay; nothing is read from a device.
    /// </summary>
    public async Task<Version> RefreshFirmwareVersion()
    {
        await Task.Delay(100);
        return FirmwareVersion;
    }

    public async Task<string> RefreshSerial()
    {
        await Task.Delay(1000);
        return Serial;
    }

    /// <summary>
    /// The address changes at once; the returned 500 ms delay only paces the caller.
    /// </summary>
    public Task SetNodeId(byte id)
    {
        Address = id;
        return Task.Delay(500);
    }


    public Task SetSerial(string serial)
    {
        Serial = serial;
        return Task.Delay(500);
    }


    /// <summary>
    /// Sequence: Pending 0/10, then Updating 0/10 through 9/10 at 250 ms steps, then Finished 10/10
    /// twice, about 3000 ms in all.
    /// </summary>
    public async Task UpdateFirmwareVersion(string firmwarePath)
    { 
        await RaiseFirmwareUpdateProgressChanged(new VcgFirmwareUpdateProgressEventArgs(new VcgFirmwareUpdateProgress(0, 10, FirmwareUpdateStatus.Pending), ImmutableDictionary<byte, VcgFirmwareUpdateProgress>.Empty));


        // i runs 0 to 9, so the Updating events never report 10 of 10; only the Finished events
        // do.
        for (int i = 0; i < 10; i++)
        {
            await Task.Delay(250);
            await RaiseFirmwareUpdateProgressChanged(new VcgFirmwareUpdateProgressEventArgs(new VcgFirmwareUpdateProgress(i, 10, FirmwareUpdateStatus.Updating), ImmutableDictionary<byte, VcgFirmwareUpdateProgress>.Empty));
        }

        await Task.Delay(250);
        await RaiseFirmwareUpdateProgressChanged(new VcgFirmwareUpdateProgressEventArgs(new VcgFirmwareUpdateProgress(10, 10, FirmwareUpdateStatus.Finished), ImmutableDictionary<byte, VcgFirmwareUpdateProgress>.Empty));

        await Task.Delay(250);
        await RaiseFirmwareUpdateProgressChanged(new VcgFirmwareUpdateProgressEventArgs(new VcgFirmwareUpdateProgress(10, 10, FirmwareUpdateStatus.Finished), ImmutableDictionary<byte, VcgFirmwareUpdateProgress>.Empty));
    }


    /// <summary>
    /// Awaits the subscribed handlers through the InvokeAsync extension so each progress event
    /// completes before the next delay starts.
    /// </summary>
    protected async ValueTask RaiseFirmwareUpdateProgressChanged(VcgFirmwareUpdateProgressEventArgs args)
    {
        await FirmwareUpdateProgressChanged.InvokeAsync(this, args);
    }

}
