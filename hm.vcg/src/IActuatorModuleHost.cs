/*
 * Holds a set of actuator modules and keeps all modules apart from the connected ones. It tracks
 * the expected module count against the detected count. It also offers bulk calls that store or
 * query immutable and mutable settings, set the digital input mode, and validate or disable the
 * modules.
 */
using ELBELIA.Devices.Actuators;


namespace ELBELIA.Devices.VCG;

public interface IActuatorModuleHost<out T> : IAsyncDisposable
    where T : IActuatorModule
{
    IReadOnlyList<T> ConnectedModules { get; }
    DigitalInputMode DigitalInputMode { get; }
    int ExpectedModuleCount { get; set; }

    bool ExpectedModulesCommunicated { get; }

    IReadOnlyList<T> Modules { get; }
    int DetectedModulesCount { get; }

    void ConfigureHaltOnLimitSwitchTimeout(bool isImmutable, bool value = false);

    Task DisableModules();

    Task<bool> QueryImmutableModuleSettings();

    Task<bool> QueryMutableModuleSettings();

    Task<bool> StoreImmutableModuleSettings();

    Task<bool> StoreMutableModuleSettings();

    Task<bool> SetDigitalInputMode(DigitalInputMode digitalInputMode);

    Task ValidateModules();
}
