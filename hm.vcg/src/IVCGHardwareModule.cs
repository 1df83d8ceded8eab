/*
 * A hardware module at a CAN address. It exposes kernel commands for diagnostics, firmware info,
 * heartbeat, module info, reset and TPDO4, along with an error PDO and its bootloader state. It
 * also has calls to enable and disable the module and to unregister its commands.
 */
using ELBELIA.Devices.Firmware;
using ELBELIA.Devices.VCG.Commands;


namespace ELBELIA.Devices.VCG;


public interface IVCGHardwareModule : IVCGModule
{
    byte Address { get; }
    DiagnosticKernelCommand DiagnosticInfo { get; }

    ModuleErrorPdoCommand Errors { get; }
    FirmwareInfoKernelCommand FirmwareInfo { get; }
    FirmwareVersion FirmwareVersion { get; }
    HeartbeatKernelCommand Heartbeat { get; }
    bool IsInBootLoader { get; }
    ModuleInfoKernelCommand ModuleInfo { get; }

    ResetNodeCommand ResetNode { get; }

    Tpdo4KernelCommand Tpdo4 { get; }

    void UnregisterCommands();

    Task Enable();

    Task Disable();
}
