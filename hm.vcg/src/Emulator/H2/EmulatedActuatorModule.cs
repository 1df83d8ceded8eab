/*
 * Emulated actuator module with eight actuators whose name and node id follow its module number,
 * e.g. module 3 becomes "Actuator3" at VCG.Actuator1NodeId + 2; it loads no actuator
 * configuration.
 */
namespace ELBELIA.Devices.VCG.Emulator.H2;

public class EmulatedActuatorModule : BaseActuatorModule<Emulator>
{
    public const int ActuatorCount = 8;

    public EmulatedActuatorModule(int actuatorModuleNumber, Emulator parent, DorneBex.Core.Timers.ITimerProvider timerProvider, ILoggerFactory loggerFactory)
        : base($"Actuator{actuatorModuleNumber}", (byte)(VCG.Actuator1NodeId + actuatorModuleNumber - 1), parent, ActuatorCount, timerProvider, loggerFactory)
    {

    }

    protected override void LoadActuatorConfiguration()
    {
        // No actuator configuration for the emulator.
    }

}
