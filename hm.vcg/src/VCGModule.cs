/*
 * Base for modules that reach the device through an IVCGCommunication. It keeps its own list of
 * the commands it registers, while also registering them in the device's shared registry and
 * activating handler commands in the command processor. Warnings and errors from the module, or
 * from commands that use it as their communication object, are forwarded to the device. Settings
 * refresh and save go through static VCGDevice helpers. Enable and Disable guard the IsEnabled
 * state with cancellable pre-events, and disposal disables the module and then unregisters and
 * deactivates its commands before base disposal.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.VCG.Commands;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG;

public class VCGModule : DeviceModule, IVCGModule, IEnableable
{
    /// <summary>
    /// Holds only the commands registered through this module, so the shared registry can be
    /// cleaned of exactly these and no others.
    /// </summary>
    private readonly List<IVCGCommand> _commands = new List<IVCGCommand>();

    protected VCGModule(IVCGCommunication device, string moduleName, ILoggerFactory loggerFactory)
        : base(loggerFactory)
    {
        // Rejecting null here means every forwarding member below can use Device without a check.
        Device = device ?? throw new ArgumentNullException(nameof(device));
        ModuleName = moduleName;
    }

    public IVCGCommandRegistry Commands => Device.CommandRegistry;

    public IVCGCommunication Device { get; }

    public override string ModuleName { get; }

    protected internal IReadOnlyList<IVCGCommand> RegisteredCommands => _commands;

    /// <summary>
    /// Commands that hold the module as IVCGCommunication land here. Warnings pass through the
    /// virtual NotifyWarningOccurred so subclasses can intercept them, while errors go straight to
    /// the device.
    /// </summary>
    void IVCGCommunication.NotifyWarningOccurred(WarningEventArgs e)
    {
        NotifyWarningOccurred(e);
    }

    public IVCGCommandProcessor CommandProcessor => Device.CommandProcessor;

    void IVCGCommunication.NotifyErrorOccurred(ErrorEventArgs args)
    {
        RaiseErrorOccurred(args);
    }

    T IVCGModule.GetValue<T>(string propertyName)
    {
        return base.GetValue<T>(propertyName);
    }

    void IVCGModule.SetValue<T>(T value, string propertyName)
    {
        base.SetValue(value, propertyName);
    }

    void IVCGModule.TrySetValue<T>(T value, bool coerce, string propertyName)
    {
        base.TrySetValue(value, coerce, propertyName);
    }

    public IVCGCommandRegistry CommandRegistry => Device.CommandRegistry;

    public override string DisplayName => ModuleName;

    public override IDescriptionProvider? DescriptionProvider => null;

    /// <summary>
    /// Removes the commands from the registry only; the list is not cleared, and disposal relies on
    /// it still holding them so that handlers can be deactivated afterwards.
    /// </summary>
    public void UnregisterCommands()
    {
        foreach (var command in RegisteredCommands)
        {
            CommandRegistry.UnregisterCommand(command);
        }
    }

    protected override Task DisableDiagnosticsCore()
    {
        return Task.CompletedTask;
    }

    protected override Task EnableDiagnosticsCore()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Resolves the property by name first, then reads the stored value keyed by this module's name
    /// and that property.
    /// </summary>
    protected T GetFromSettings<T>(H2Settings settings, string propertyName)
    {
        var property = GetProperty(propertyName);

        return settings.Get<T>(ModuleName, property);
    }

    /// <summary>
    /// Also passed as the warning callback to the settings helpers, so an override sees refresh and
    /// save warnings too.
    /// </summary>
    protected virtual void NotifyWarningOccurred(WarningEventArgs e)
    {
        Device.NotifyWarningOccurred(e);
    }

    protected void RaiseErrorOccurred(ErrorEventArgs e)
    {
        Device.NotifyErrorOccurred(e);
    }

    protected void RaiseWarningOccurred(WarningEventArgs e)
    {
        Device.NotifyWarningOccurred(e);
    }

    protected override Task RefreshSettingsCore()
    {
        return VCGDevice.RefreshSettings(this, CommandProcessor,
            LoggerFactory.CreateLogger<VCGDevice>(), NotifyWarningOccurred);
    }

    /// <summary>
    /// Order is list, then registry, then activation, and activation happens only for handlers. If
    /// CommandProcessor is null, a handler stays registered but inactive. Returning the same
    /// command lets constructors assign and register in one expression.
    /// </summary>
    protected T RegisterCommand<T>(T command) where T : IVCGCommand
    {
        this._commands.Add(command);

        CommandRegistry.RegisterCommand(command);

        if (command.IsHandler)
        {
            CommandProcessor?.ActivateCommand(command);
        }

        return command;
    }

    protected override Task SaveSettingsCore()
    {
        return VCGDevice.SaveSettings(this, CommandProcessor, LoggerFactory.CreateLogger<VCGDevice>(),
            NotifyWarningOccurred);
    }

    /// <summary>
    /// Deactivates regardless of IsHandler, unlike RegisterCommand, which activates only handlers.
    /// </summary>
    protected void UnregisterCommand(IVCGCommand command)
    {
        this._commands.Remove(command);
        CommandRegistry.UnregisterCommand(command);
        CommandProcessor?.DeactivateCommand(command);
    }

    public event EventHandler<AsyncCancelEventArgs>? Disabling;
    public event EventHandler<DisabledEventArgs>? Disabled;

    public event EventHandler<AsyncCancelEventArgs>? Enabling;
    public event EventHandler<EnabledEventArgs>? Enabled;

    public Task Disable()
    {
        return Disable(raiseDisableEvents: true);
    }

    /// <summary>
    /// Does nothing when already disabled. With events on, a Disabling handler may set Cancel and
    /// stop the change before DisableModule runs; with events off, no handler can cancel. IsEnabled
    /// becomes false only after DisableModule completes.
    /// </summary>
    public async Task Disable(bool raiseDisableEvents)
    {
        if (!IsEnabled)
        {
            return;
        }

        var args = new AsyncCancelEventArgs();
        if (raiseDisableEvents)
        {
            await RaiseDisabling(args).ConfigureAwait(false);
            if (args.Cancel) return;
        }

        await DisableModule().ConfigureAwait(false);
        this.IsEnabled = false;

        if (raiseDisableEvents)
        {
            await RaiseDisabled(new DisabledEventArgs(this, string.Empty, false, false)).ConfigureAwait(false);
        }
    }

    protected virtual Task DisableModule()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Mirrors Disable but always raises events, so any Enabling handler can cancel the change.
    /// </summary>
    public async Task Enable()
    {
        if (IsEnabled)
        {
            return;
        }

        var args = new AsyncCancelEventArgs();
        await RaiseEnabling(args).ConfigureAwait(false);
        if (args.Cancel) return;

        await EnableModule().ConfigureAwait(false);
        this.IsEnabled = true;
        await RaiseEnabled(new EnabledEventArgs(this, false));
    }

    protected virtual Task EnableModule()
    {
        return Task.CompletedTask;
    }

    private async ValueTask RaiseDisabling(AsyncCancelEventArgs args)
    {
        await Disabling.InvokeAsync(this, args);
    }

    private async ValueTask RaiseEnabling(AsyncCancelEventArgs args)
    {
        await Enabling.InvokeAsync(this, args);
    }

    private async ValueTask RaiseDisabled(DisabledEventArgs args)
    {
        await Disabled.InvokeAsync(this, args);
    }

    private async ValueTask RaiseEnabled(EnabledEventArgs args)
    {
        await Enabled.InvokeAsync(this, args);
    }

    /// <summary>
    /// Disable raises events here, so a Disabling handler can keep the module enabled, yet disposal
    /// still unregisters and deactivates its commands and calls base disposal.
    /// </summary>
    protected override async ValueTask DisposeAsyncCore()
    {
        await Disable();
        UnregisterCommands();
        foreach (var command in RegisteredCommands)
        {
            if (command.IsHandler)
            {
                CommandProcessor?.DeactivateCommand(command);
            }
        }
        await base.DisposeAsyncCore();
    }
}
