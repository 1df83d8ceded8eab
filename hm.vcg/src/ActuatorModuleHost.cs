/*
 * Brings up a set of actuator modules on a CAN bus and keeps them in step. The module objects are
 * created on first read of Modules. ValidateModules then runs five steps in order: broadcast a
 * build number request, pause if any module is in boot loader, wait for the expected addresses and
 * check they run upward from 64, validate firmware for a chosen subset, and wait for the expected
 * modules to enable before publishing ConnectedModules. The halt-on-limit-switch-timeout setting
 * is one stored value plus a flag that decides whether the immutable or the mutable Store/Query
 * pair sends it to each connected module.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using ELBELIA.Devices.Firmware;
using ELBELIA.Devices.VCG.Commands;
using Microsoft.Extensions.Logging;
using VCGProperties = ELBELIA.Devices.VCG.Properties;

namespace ELBELIA.Devices.VCG;

/// <inheritdoc />
public sealed class ActuatorModuleHost<T> : IActuatorModuleHost<T>, IAsyncDisposable where T : IActuatorModule
{
    /// <summary>
    /// Asked for modules at most once while _modules is non-null; DisposeAsync clears _modules, so
    /// a later read of Modules asks again.
    /// </summary>
    private readonly IActuatorModuleProvider<T> _actuatorModuleProvider;
    private readonly ICanPortHost _canPortHost;
    private readonly IFirmwareInstaller _firmwareInstaller;
    private readonly ILogger _logger;
    /// <summary>
    /// Checked by the ExpectedModuleCount setter; if this is zero or below, every assignment to
    /// ExpectedModuleCount throws.
    /// </summary>
    private readonly int _maxNumActuatorModules;
    private bool _disposed;
    private int _expectedNumberOfModules = 1;
    /// <summary>
    /// Exactly one of the immutable and mutable Store/Query pairs acts on the halt setting; the
    /// other pair returns true without contacting modules.
    /// </summary>
    private bool _haltOnLimitSwitchTimeoutIsImmutable;
    private bool _haltOnLimitSwitchTimeoutValue;
    /// <summary>
    /// Null until Modules is first read, and reset to null by DisposeAsync so the next read creates
    /// a fresh set.
    /// </summary>
    private IReadOnlyList<T>? _modules;

    public ActuatorModuleHost(ICanPortHost canPortHost, ILogger<ActuatorModuleHost<T>> logger, IFirmwareInstaller firmwareInstaller, IActuatorModuleProvider<T> actuatorModuleProvider,
        int maxNumActuatorModules)
    {
        _canPortHost = canPortHost ?? throw new ArgumentNullException(nameof(canPortHost));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _firmwareInstaller = firmwareInstaller ?? throw new ArgumentNullException(nameof(firmwareInstaller));
        _actuatorModuleProvider = actuatorModuleProvider ?? throw new ArgumentNullException(nameof(actuatorModuleProvider));
        _maxNumActuatorModules = maxNumActuatorModules;
    }

    /// <summary>
    ///     Gets the actuator module addresses that are communicating.
    /// </summary>
    /// <remarks>
    ///     Valid addresses are between 64 and 66.
    /// </remarks>
    public IReadOnlyList<byte> CommunicatingModuleAddresses
    {
        get
        {
            try
            {
                // A new list is built on each read, so callers that read this inside loops or
                // lambdas query the port every time.
                return _canPortHost.CanPort.CommunicatingAddresses
                                   .Where(address => address is >= VCG.Actuator1NodeId and <= VCG.Actuator3NodeId)
                                   .ToList();
            }
            catch (InvalidOperationException)
            {
                // Port was never started, so the CommunicatingAddresses will throw an exception
                return Array.Empty<byte>();
            }
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<T> ConnectedModules { get; private set; } = Array.Empty<T>();

    /// <summary>
    /// Set from the number of communicating actuator addresses during validation, and reset to 0 at
    /// the start of ValidateModules.
    /// </summary>
    public int DetectedModulesCount { get; private set; }

    /// <inheritdoc />
    public DigitalInputMode DigitalInputMode => ConnectedModules?.FirstOrDefault()?.StateInfo.DigitalInputMode ?? default;

    /// <inheritdoc />
    public bool ExpectedModulesCommunicated { get; private set; }

    public int ExpectedModuleCount
    {
        get => _expectedNumberOfModules;
        set
        {
            // The check runs before assignment, so a rejected value keeps the previous count. With
            // a maximum of 3, setting 4 throws, while 0 or a negative value passes this check.
            if (value > _maxNumActuatorModules || _maxNumActuatorModules <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(value));
            }

            _expectedNumberOfModules = value;
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<T> Modules => _modules ??= CreateActuatorModules();

    /// <summary>
    /// Only stores the values; they take effect when the Store or Query methods run, and calling
    /// this again can switch which pair acts.
    /// </summary>
    public void ConfigureHaltOnLimitSwitchTimeout(bool isImmutable, bool value = false)
    {
        _haltOnLimitSwitchTimeoutIsImmutable = isImmutable;
        _haltOnLimitSwitchTimeoutValue = value;
    }

    /// <inheritdoc />
    public async Task ValidateModules()
    {
        // Reset first so that if a later step throws before setting them, no values from an
        // earlier run survive.
        DetectedModulesCount = 0;
        ExpectedModulesCommunicated = false;

        // The order matters. ValidateModuleFirmware and SetConnectedModules read
        // ExpectedModulesCommunicated, which CompareCommunicatingModulesToExpected sets.
        // CheckForBootloaderModules reads Modules, which creates the modules if they don't exist
        // yet.
        await _canPortHost.CanPort.BroadcastLegacyBuildNumberRequest().ConfigureAwait(false);
        await CheckForBootloaderModules().ConfigureAwait(false);
        await CompareCommunicatingModulesToExpected().ConfigureAwait(false);
        await ValidateModuleFirmware().ConfigureAwait(false);
        await SetConnectedModules().ConfigureAwait(false);
    }

    [SuppressMessage("ReSharper", "MethodHasAsyncOverload")]
    public async ValueTask DisposeAsync()
    {
        // A second call does nothing. CreateActuatorModules clears this flag, so modules created
        // after disposal are disabled by a later DisposeAsync.
        if (_disposed)
        {
            return;
        }

        if (_modules is not null)
        {
            foreach (var module in _modules)
            {
                // Modules are disabled one after another; an exception from one stops the loop and
                // leaves _disposed false.
                await module.Disable().ConfigureAwait(false);
            }

            _modules = null;
            // ConnectedModules stays null until SetConnectedModules assigns it again;
            // DigitalInputMode's null-conditional covers that state.
            ConnectedModules = null!;
        }

        _disposed = true;
    }

    /// <inheritdoc />
    public async Task DisableModules()
    {
        // If Modules was never read there is nothing to disable, and the modules are not created
        // here.
        if (_modules is null)
        {
            return;
        }

        foreach (var module in _modules)
        {
            module.Heartbeat.Reset();
            await module.Disable().ConfigureAwait(false);
        }
    }

    /// <inheritdoc />
    public async Task<bool> SetDigitalInputMode(DigitalInputMode digitalInputMode)
    {
        _logger.LogInformation($"Setting all connected actuator modules' digital input mode to {digitalInputMode}");

        // Every module is called even after a failure, and the results are ANDed. For example,
        // results true, false, true give false. An empty ConnectedModules gives true.
        var success = true;
        await ConnectedModules.ForEachAsync(async module =>
        {
            var moduleSuccess = await module.SetDigitalInputMode(digitalInputMode).ConfigureAwait(false);
            success &= moduleSuccess;
        }).ConfigureAwait(false);

        return success;
    }

    /// <inheritdoc />
    public async Task<bool> StoreImmutableModuleSettings()
    {
        _logger.LogInformation("Storing all connected actuator modules' immutable module settings.");

        // When the setting is flagged mutable, this method returns true without contacting
        // modules, and StoreMutableModuleSettings sends the value instead.
        if (_haltOnLimitSwitchTimeoutIsImmutable)
        {
            var success = true;
            await ConnectedModules.ForEachAsync(async module =>
            {
                var moduleSuccess = await module.StoreHaltOnLimitSwitchTimeout(_haltOnLimitSwitchTimeoutValue).ConfigureAwait(false);
                success &= moduleSuccess;
            }).ConfigureAwait(false);

            if (!success)
            {
                _logger.LogError("Failed to store immutable system settings to all connected actuator modules.");
            }

            return success;
        }

        return true;
    }

    /// <inheritdoc />
    public async Task<bool> StoreMutableModuleSettings()
    {
        _logger.LogInformation("Storing all connected actuator modules' mutable module settings.");
        // This is the counterpart of the immutable check: it acts only when the setting is not
        // flagged immutable.
        if (!_haltOnLimitSwitchTimeoutIsImmutable)
        {
            var success = true;
            await ConnectedModules.ForEachAsync(async module =>
            {
                var moduleSuccess = await module.StoreHaltOnLimitSwitchTimeout(_haltOnLimitSwitchTimeoutValue).ConfigureAwait(false);
                success &= moduleSuccess;
            }).ConfigureAwait(false);

            if (!success)
            {
                _logger.LogError("Failed to store mutable system settings to all connected actuator modules.");
            }

            return success;
        }

        return true;
    }

    /// <inheritdoc />
    public async Task<bool> QueryImmutableModuleSettings()
    {
        _logger.LogInformation("Querying all connected actuator modules' immutable module settings.");

        // The query runs only when the setting is flagged immutable; otherwise
        // QueryMutableModuleSettings does the querying.
        if (_haltOnLimitSwitchTimeoutIsImmutable)
        {
            var success = true;
            await ConnectedModules.ForEachAsync(async module =>
            {
                var moduleSuccess = await module.QueryHaltOnLimitSwitchTimeout().ConfigureAwait(false);
                success &= moduleSuccess;
            }).ConfigureAwait(false);

            if (!success)
            {
                _logger.LogError("Failed to query immutable system settings to all connected actuator modules.");
            }

            return success;
        }

        return true;
    }

    /// <inheritdoc />
    public async Task<bool> QueryMutableModuleSettings()
    {
        _logger.LogInformation("Querying all connected actuator modules' mutable module settings.");
        if (!_haltOnLimitSwitchTimeoutIsImmutable)
        {
            var success = true;
            await ConnectedModules.ForEachAsync(async module =>
            {
                var moduleSuccess = await module.QueryHaltOnLimitSwitchTimeout().ConfigureAwait(false);
                success &= moduleSuccess;
            }).ConfigureAwait(false);

            if (!success)
            {
                _logger.LogError("Failed to query mutable system settings to all connected actuator modules.");
            }

            return success;
        }

        return true;
    }

    private async Task CheckForBootloaderModules()
    {
        // Reading Modules here can create the modules. The pause is a fixed one second, whatever
        // number of modules is in boot loader.
        if (Modules.Any(module => module.IsInBootLoader))
        {
            _logger.LogWarning("Detected an actuator module in boot loader mode, delaying to ensure we detect all boot loader modules");
            await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
        }
    }

    private async Task CompareCommunicatingModulesToExpected()
    {
        if (!ExpectedModulesAreCommunicating())
        {
            _logger.LogInformation("Waiting for actuator modules to connect");
            // Waits up to 2 s, and the SpinUntil result is ignored. It throws only when no
            // actuator address communicates at all; a partial set goes on to the count and order
            // checks.
            await AsyncSpinWait.SpinUntil(ExpectedModulesAreCommunicating, TimeSpan.FromSeconds(2)).ConfigureAwait(false);
            if (CommunicatingModuleAddresses.Count == 0)
            {
                throw new DeviceEnableException(VCGProperties.Resources.Failed_to_detect_any_actuator_modules);
            }
        }

        _logger.LogInformation("Validating actuator module addresses");

        var addresses = CommunicatingModuleAddresses.ToList();
        DetectedModulesCount = addresses.Count;
        // The counts must be equal, so extra modules also count as a mismatch. With 2 expected and
        // 3 detected, the result is false, an error is logged, and validation continues.
        ExpectedModulesCommunicated = DetectedModulesCount == ExpectedModuleCount;
        if (!ExpectedModulesCommunicated)
        {
            _logger.LogError("Detected {0} actuator module(s) when expecting {1}", addresses.Count, ExpectedModuleCount);
        }

        // Check that according to the detected module IDs if the module numbering is what we expect
        addresses.Sort();
        // Sorted addresses must start at 64 and rise by one; a duplicate gives a difference of 0
        // and also throws. [64, 65] passes. [65] fails with lastAddress 63, so the reported ID is
        // 63 - 64 + 2 = 1. [64, 66] fails at 66 with lastAddress 64, so module 2 is reported.
        var lastAddress = 63; // Module ID 64 (63 + 1)
        foreach (var address in addresses)
        {
            if (address - lastAddress != 1)
            {
                var expectedModuleId = lastAddress - 64 + 2;
                throw new DeviceEnableException(string.Format(VCGProperties.Resources.Actuator_module_IDs_must_be_in_incrementing_order_Module_may_be_missing_or_node_IDs_are_not_configured_correctly_Actuator_Module__0__is_missing, expectedModuleId));
            }

            lastAddress = address;
        }
    }

    private IReadOnlyList<T> CreateActuatorModules()
    {
        // Clearing the flag here lets a later DisposeAsync disable this new set.
        _disposed = false;
        return _actuatorModuleProvider.CreateActuatorModules();
    }

    private bool ExpectedModulesAreCommunicating()
    {
        // Expected modules must always be a subset of all modules
        var expectedModules = Modules.Where(module => module.ModuleNumber <= ExpectedModuleCount);
        return expectedModules.All(module => CommunicatingModuleAddresses.Contains(module.Address));
    }

    private async Task SetConnectedModules()
    {
        // The list is captured once, so the local predicate checks the same modules on every spin.
        var expectedModules = Modules.Where(module => module.ModuleNumber <= ExpectedModuleCount).ToList();
        // Waits 5 s when the detected count matched the expected count, and 800 ms otherwise.
        var delay = ExpectedModulesCommunicated ? TimeSpan.FromSeconds(5) : TimeSpan.FromMilliseconds(800);
        var success = await AsyncSpinWait.SpinUntil(ExpectedModulesCommunicating, delay).ConfigureAwait(false);
        if (!success)
        {
            _logger.LogError("Failed to connect to all expected actuator modules.");

            expectedModules.Where(module => !module.IsEnabled).ToList().ForEach(m => _logger.LogError($"Missing {m.ModuleName}"));

            // Throws only when the count matched; otherwise the missing modules are logged and
            // validation continues with whichever modules are enabled.
            if (ExpectedModulesCommunicated)
            {
                throw new DeviceEnableException(string.Format(VCGProperties.Resources.Failed_to_connect_to__0__, expectedModules.FirstOrDefault(m => !m.IsEnabled)?.DisplayName));
            }
        }

        // Holds only enabled expected modules, so it can be shorter than ExpectedModuleCount when
        // some did not connect.
        ConnectedModules = Modules.Where(m => m.IsEnabled && m.ModuleNumber <= ExpectedModuleCount).ToList();

        bool ExpectedModulesCommunicating()
        {
            return expectedModules.All(module => module.IsEnabled);
        }
    }

    private Task ValidateModuleFirmware()
    {
        // When the count matched, firmware is checked for modules numbered above
        // ExpectedModuleCount. Otherwise it is checked for modules other than number 1 whose
        // address is not communicating. The 2000 is passed through to the installer unchanged.
        var modules = ExpectedModulesCommunicated // ReSharper disable once CognitiveComplexity
            ? Modules.Where(module => module.ModuleNumber > ExpectedModuleCount).Cast<IDeviceModule>().ToList()
            : Modules.Where(m => m.ModuleNumber != 1 && !CommunicatingModuleAddresses.Contains(m.Address)).Cast<IDeviceModule>().ToList();

        return _firmwareInstaller.ValidateFirmwareVersionRequirement(modules.ToImmutableList(), 2000);
    }
}
