/*
 * Declares the service command contracts. Each coefficient or type command exposes a settable
 * value property with paired retrieve and store calls. IServiceCommands groups these with the
 * firmware, node ID and serial number commands of one module.
 */
using System.Threading.Tasks;
using ELBELIA.Devices.VCG;

namespace ELBELIA.ServiceApp.Commands;

public interface IChassisCoefficientsCommand
{
    ChassisCoefficients Coefficients { get; set; }
    Task Retrieve();
    Task Store(ChassisCoefficients coefficients);
}

public interface IFactoryResetCommand
{
    Task ExecuteReset();
}

public interface IGrainGageTypeCommand
{
    GrainGageType GrainGageType { get; set; }

    System.Threading.Tasks.Task RetrieveType();
    System.Threading.Tasks.Task StoreType(GrainGageType type);
}

public interface IModuleCoefficientsCommand
{
    ModuleCoefficients Coefficients { get; set; }
    Task Retrieve();
    Task Store(ModuleCoefficients coefficients);
}

public interface IServiceCommands
{
    /// <summary>
    /// Three members are concrete command classes rather than interfaces, so an implementation must
    /// return exactly those types.
    /// </summary>
    IChassisCoefficientsCommand ChassisCoefficients { get; }
    IFactoryResetCommand FactoryReset { get; }
    FirmwareVersionCommand FirmwareVersion { get; }
    IGrainGageTypeCommand GrainGageType { get; }
    IModuleCoefficientsCommand ModuleCoefficients { get; }
    NodeIdCommand NodeId { get; }
    SerialNumberCommand SerialNumber { get; }
}
