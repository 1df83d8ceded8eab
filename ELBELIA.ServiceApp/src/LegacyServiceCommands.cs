/*
 * Builds the legacy command set for one module: each command is created with the module and logger
 * factory and activated on that module's command processor during construction, so all eight are
 * live once the object exists. The properties expose the same instances that were activated.
 */
using ELBELIA.Devices.VCG.Commands;
using ELBELIA.ServiceApp.Commands;

using Microsoft.Extensions.Logging;

namespace ELBELIA.ServiceApp;

public class LegacyServiceCommands : IServiceCommands
{
    private readonly ModuleInterface _module;

    public LegacyServiceCommands(ModuleInterface module, ILoggerFactory loggerFactory)
    {
        _module = module;
        ChassisCoefficients = RegisterCommand(new LegacyChassisCoefficientsCommand(module, loggerFactory), module);
        FactoryReset = RegisterCommand(new LegacyFactoryResetCommand(module, loggerFactory), module);
        FirmwareVersion = RegisterCommand(new FirmwareVersionCommand(module, loggerFactory), module);
        GrainGageType = RegisterCommand(new LegacyGrainGageTypeCommand(module, loggerFactory), module);
        ModuleCoefficients = RegisterCommand(new LegacyModuleCoefficientsCommand(module, loggerFactory), module);
        NodeId = RegisterCommand(new NodeIdCommand(module, loggerFactory), module);
        ResetNode = RegisterCommand(new LegacyResetCommand(module, loggerFactory), module);
        SerialNumber = RegisterCommand(new SerialNumberCommand(module, loggerFactory), module);
    }
    public LegacyResetCommand ResetNode { get; }

    public IChassisCoefficientsCommand ChassisCoefficients { get; }
    public IFactoryResetCommand FactoryReset { get; }
    public FirmwareVersionCommand FirmwareVersion { get; }
    public IGrainGageTypeCommand GrainGageType { get; }
    public IModuleCoefficientsCommand ModuleCoefficients { get; }
    public NodeIdCommand NodeId { get; }
    public SerialNumberCommand SerialNumber { get; }
    
    /// <summary>
    /// Activates the command on the given module's processor and returns the same instance, letting
    /// each property be created and activated in one expression.
    /// </summary>
    private T RegisterCommand<T>(T command, ModuleInterface module) where T : VCGCommand
    {
        module.CommandProcessor.ActivateCommand(command);
        return command;
    }
}
