/*
 * Extends the module contract with DSP service operations. These cover stream-based backup and
 * restore of settings and a factory reset. They also cover paired retrieve and store calls for CAN
 * termination, chassis coefficients, module coefficients and grain gage type.
 */
using System.IO;
using System.Threading.Tasks;
using ELBELIA.Devices.VCG;

namespace ELBELIA.ServiceApp;

public interface IDspInterface : IModuleInterface
{
    Task BackupSettings(Stream stream);

    Task FactoryReset();

    Task RestoreSettings(Stream stream);

    Task<bool> RetrieveCanTerminationEnabled();

    Task<ChassisCoefficients> RetrieveChassisCoefficients();

    Task<GrainGageType> RetrieveGrainGageType();

    Task<ModuleCoefficients> RetrieveModuleCoefficients();

    Task SetGrainGageType(GrainGageType type);

    Task StoreCanTerminationEnabled(bool enable);

    Task StoreChassisCoefficients(ChassisCoefficients coefficients);

    Task StoreModuleCoefficients(ModuleCoefficients coefficients);
}
