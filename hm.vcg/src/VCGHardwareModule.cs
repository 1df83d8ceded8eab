/*
 * Models a hardware module at a fixed bus address. Its constructor registers the module's kernel
 * commands through VCGModule.RegisterCommand, so they are tracked for unregistering and
 * deactivation at disposal. Firmware state is read through the firmware info command, and
 * automatic settings refresh runs only for two specific addresses.
 */
using System.Threading.Tasks;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Firmware;
using ELBELIA.Devices.VCG.Commands;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG;

public class VCGHardwareModule : VCGModule, IVCGHardwareModule, IVCGCommunication
{
    public VCGHardwareModule(IVCGCommunication communication, string moduleName, byte address, ILoggerFactory loggerFactory)
        : base(communication, moduleName, loggerFactory)
    {
        Address = address;
        // Each command receives this module as its communication object, so calls it makes on that
        // object are served by VCGModule and forwarded to the device. Heartbeat and ResetNode are
        // built without the address.
        this.ModuleInfo = RegisterCommand(new ModuleInfoKernelCommand(this, address, loggerFactory));
        this.DiagnosticInfo = RegisterCommand(new DiagnosticKernelCommand(this, address, loggerFactory));
        this.FirmwareInfo = RegisterCommand(new FirmwareInfoKernelCommand(this, address, loggerFactory));
        this.Heartbeat = RegisterCommand(new HeartbeatKernelCommand(this, loggerFactory));
        this.Errors = RegisterCommand(new ModuleErrorPdoCommand(this, loggerFactory, address));
        this.Tpdo4 = RegisterCommand(new Tpdo4KernelCommand(this, address, loggerFactory));
        this.ResetNode = RegisterCommand(new ResetNodeCommand(this, loggerFactory));
    }

    public byte Address { get; }

    public override IDescriptionProvider? DescriptionProvider => null;

    public ModuleInfoKernelCommand ModuleInfo { get; }

    public FirmwareInfoKernelCommand FirmwareInfo { get; }

    public DiagnosticKernelCommand DiagnosticInfo { get; }

    public HeartbeatKernelCommand Heartbeat { get; protected set; }

    public ModuleErrorPdoCommand Errors { get; }

    /// <summary>
    /// Read through FirmwareInfo on each access rather than stored here.
    /// </summary>
    public FirmwareVersion FirmwareVersion => this.FirmwareInfo.Version.Value;

    public Tpdo4KernelCommand Tpdo4 { get; }

    public bool IsInBootLoader => this.FirmwareInfo.IsInBootLoader;

    public ResetNodeCommand ResetNode { get; }

    protected override Task RefreshSettingsCore()
    {
        // Only addresses 0x30 and 0x38 use the base refresh; any other address logs at debug level
        // and completes at once.
        if (Address != 0x30 && Address != 0x38)
        {
            Logger.LogDebug("{0} settings won't be automatically refreshed because it is a hardware module managed by the VCG", ModuleName);
            return Task.CompletedTask;
        }

        return base.RefreshSettingsCore();
    }
}
