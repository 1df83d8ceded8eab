/*
 * Contract for one CAN module. It covers the address, firmware version, boot loader state and
 * read-only serial, async calls to refresh or change them, firmware update, and an event reporting
 * update progress.
 */
using System;
using System.Threading.Tasks;
using ELBELIA.Devices.VCG.Commands;

namespace ELBELIA.ServiceApp;

public interface IModuleInterface
{
    byte Address { get; set; }
    System.Version FirmwareVersion { get; set; }
    bool InBootLoader { get; set; }
    string Serial { get; }

    event EventHandler<VcgFirmwareUpdateProgressEventArgs> FirmwareUpdateProgressChanged;

    Task<Version> RefreshFirmwareVersion();
    Task<string> RefreshSerial();
    Task SetNodeId(byte id);
    Task SetSerial(string serial);
    Task UpdateFirmwareVersion(string firmwarePath);
}
