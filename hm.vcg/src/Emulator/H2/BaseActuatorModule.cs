/*
 * Base for an emulated module that owns a fixed array of actuator controllers, numbered from the
 * module's address and created with zero transition times. Start runs the base start, then the
 * derived LoadActuatorConfiguration, then starts the actuators one after another. Stop stops the
 * base before the actuators, while disposal disposes the actuators before the base.
 */
using System.Linq;
using System.Threading.Tasks;
using ELBELIA.Devices.VCG.Commands;
using DorneBex.Core.Timers;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG.Emulator.H2;

public abstract class BaseActuatorModule<TEmulator>
    : EmulatedHardwareModule<TEmulator>, IBaseEmulatedActuatorModule
    where TEmulator : Emulator
{
    protected BaseActuatorModule(
        string name, byte address, TEmulator parent,
        int actuatorCount,
        ITimerProvider timerProvider, 
        ILoggerFactory loggerFactory
    ) : base(name, address, parent, timerProvider, loggerFactory)
    {
        // Address 0x30 numbers actuators from 1; other addresses use blocks of 16. Example:
        // address 0x41 gives (0x41 - 0x40 + 1) << 4 = 0x20, so three actuators get IDs 0x21, 0x22
        // and 0x23.
        var actuatorIdBase = address == 0x30 ? 0 : (address - 0x40 + 1) << 4;

        Actuators = Enumerable.Range(1, actuatorCount)
            .Select(i => new ActuatorController((byte)(actuatorIdBase + i), 0, 0, 
                loggerFactory, VCGActuatorState.Open))
            .ToArray();
    }

    public ActuatorController[] Actuators { get; }

    protected override ValueTask DisposeAsyncCore()
    {
        foreach (var actuator in Actuators)
            actuator.Dispose();
        return base.DisposeAsyncCore();
    }

    protected override async Task Start()
    {
        await base.Start();
        // Runs before any actuator starts, so settings it applies are in place when each control
        // loop begins.
        LoadActuatorConfiguration();
        foreach (var actuator in Actuators)
            await actuator.Start();
    }

    protected override async Task Stop()
    {
        await base.Stop();
        foreach (var actuator in Actuators)
        {
            await actuator.Stop();
        }
    }

    protected abstract void LoadActuatorConfiguration();
}
