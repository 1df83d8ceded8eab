/*
 * Tracks which single plot collector is active among the enabled collector plugins and keeps
 * attachment devices in step with it. When a collector is enabled it becomes the active one; if a
 * different collector is already active, the newcomer is disabled again and the enable fails with
 * an exception. When the active collector is disabled, other than by an unexpected recoverable
 * fault, every enabled attachment is disabled and the active collector is cleared. Attachment
 * enable and disable events from the attachment facade attach or detach the attachment on the
 * active collector. A failed attach disables the attachment, raises AttachmentFailed and rethrows
 * the error, and every change of active collector is announced through ActiveCollectorChanged.
 */
using AsyncAwaitBestPractices;

using CommunityToolkit.Mvvm.DependencyInjection;

using ELBELIA.Devices;

using DorneBex.Core;

using Microsoft.Extensions.Logging;

using System.Runtime.ExceptionServices;

namespace ELBELIA.Alta.Plugins;

[Injectable<IPlotCollectorPluginFacade>(InjectAs.ForwardSingleton)]
[Injectable(InjectAs.Singleton)]
public class PlotCollectorPluginFacade :
    DevicePluginFacade<IPlotCollector>,
    IPlotCollectorPluginFacade
{
    /// <summary>
    /// Supplies the attachment enable and disable notifications handled below, and the list of
    /// enabled attachments that are shut down when the active collector goes away.
    /// </summary>
    private readonly IDevicePluginProviderFacade<IPlotCollectorAttachment> _attachmentFacade;

    public PlotCollectorPluginFacade(
        IDevicePluginProviderFacade<IPlotCollectorAttachment> attachmentFacade,
        IPluginRegistry pluginRegistry,
        ILogger<PlotCollectorPluginFacade> logger) : base(pluginRegistry, logger)
    {
        _attachmentFacade = attachmentFacade ?? throw new ArgumentNullException(nameof(attachmentFacade));
        // Wired in the constructor so that attachment events are handled from the moment the
        // singleton exists, whether or not a collector is active yet.
        _attachmentFacade.DeviceEnabled += WhenAttachmentIsEnabled;
        _attachmentFacade.DeviceDisabled += WhenAttachmentIsDisabled;
    }

    /// <summary>
    /// Handlers are held by the weak event manager, so subscribing does not keep the subscriber
    /// alive through this singleton; the event is raised only by SetActivePlotCollectorInterface.
    /// </summary>
    public event EventHandler<AsyncEventArgs>? ActiveCollectorChanged
    {
        add => WeakEventManager.AddEventHandler(value, nameof(ActiveCollectorChanged));
        remove => WeakEventManager.RemoveEventHandler(value, nameof(ActiveCollectorChanged));
    }

    public IPlotCollector? ActivePlotCollectorInterface { get; private set; }

    public IPlugin<IPlotCollector>? ActivePlotCollectorPlugin
    {
        get
        {
            if (ActivePlotCollectorInterface is not null)
            {
                // The plugin is matched by reference to the active interface; the result is null
                // when nothing is active or when no enabled plugin wraps that interface.
                return EnabledPlugins.FirstOrDefault(p => p.PluginInterface == ActivePlotCollectorInterface);
            }

            return null;
        }
    }

    /// <summary>
    /// Raised only when attaching to the active collector fails, after the attachment has been
    /// disabled and before the error is rethrown.
    /// </summary>
    public event EventHandler<ELBELIA.Devices.ErrorEventArgs>? AttachmentFailed;

    protected override async Task OnDeviceDisabled(object? sender, DisabledEventArgs args)
    {
        await base.OnDeviceDisabled(sender, args).ConfigureAwait(false);

        // An unexpected but recoverable disable leaves the collector active and its attachments
        // untouched, so it is still selected when it recovers.
        if (args.Unexpected && args.Recoverable)
        {
            // ignore unexpected recoverable errors
            return;
        }

        // Disabling a collector that is not the active one changes neither the attachments nor the
        // active state.
        if (ActivePlotCollectorInterface != sender)
        {
            return;
        }

        // when the active plot collector is disabled, disable all attachments
        foreach (var attachment in _attachmentFacade.EnabledInterfaces)
        {
            // Each attachment has its own try block, so one failing Disable neither stops the
            // others nor skips clearing the active collector.
            try
            {
                await attachment.Disable().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "An error occurred while disabling the {Attachment} attachment", attachment.Name);
            }
        }

        // The active collector is cleared only after its attachments are disabled, so
        // ActiveCollectorChanged handlers see no attachments left enabled.
        await SetActivePlotCollectorInterface(null).ConfigureAwait(false);
    }

    protected override async Task OnDeviceEnabled(object? sender, EnabledEventArgs args)
    {
        await base.OnDeviceEnabled(sender, args).ConfigureAwait(false);

        if (sender is not IPlotCollector plotCollector)
        {
            return;
        }

        // Only one collector may be active at a time. Re-enabling the collector that is already
        // active passes through, while a second collector is disabled first and then rejected with
        // the exception.
        if (ActivePlotCollectorInterface is not null && ActivePlotCollectorInterface != sender)
        {
            await plotCollector.Disable().ConfigureAwait(false);
            throw new InvalidOperationException(Properties.Resource.OnlyOneGrainGageCanBeEnabled);
        }

        // Going from null to this collector raises ActiveCollectorChanged; if this collector is
        // already active, the call does nothing.
        await SetActivePlotCollectorInterface(plotCollector).ConfigureAwait(false);
    }

    private async void WhenAttachmentIsDisabled(object? sender, DisabledEventArgs e)
    {
        if (sender is not IPlotCollectorAttachment attachment)
        {
            return;
        }

        if (ActivePlotCollectorInterface is not IPlotCollector collector)
        {
            return;
        }

        // Detach failures are logged inside the callback, so they do not leave this async void
        // handler.
        await e.HandleAsync(async () =>
        {
            try
            {
                await collector.DetachAttachment(attachment).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "An error occurred while detaching {Attachment} from {PlotCollector}",
                        attachment.Name, collector.Name);
            }
        }).ConfigureAwait(false);
    }

    private async void WhenAttachmentIsEnabled(object? sender, EnabledEventArgs e)
    {
        if (sender is not IPlotCollectorAttachment attachment)
        {
            return;
        }

        await e.HandleAsync(async () =>
        {
            var plotCollector = ActivePlotCollectorInterface;

            // An attachment cannot be used without an active collector, so it is disabled again
            // and its enable is failed with the exception below.
            if (plotCollector is null)
            {
                try
                {
                    // close the attachment
                    await attachment.Disable().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logger.LogWarning(ex, "An error occurred while disabling the {Attachment} attachment when not plot collector was available",
                        attachment.Name);
                }

                throw new InvalidOperationException(Properties.Resource.AGrainGageIsNotCurrentlyEnabled);
            }
            // The error is captured and handled after the catch block, so logging, the disable
            // attempt and the event all run before it is rethrown.
            Exception? exception = null;
            try
            {
                await plotCollector.AttachAttachment(attachment).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            if (exception is not null)
            {
                Logger.LogError(exception,
                    "An error occurred while attaching {Attachment} to {PlotCollector}",
                    attachment.Name, plotCollector.Name);
                // most likely attach failed, try to disconnect/disabled attachment

                try
                {
                    // Returns the attachment to a disabled state; if this fails too, only a
                    // warning is logged and the original attach error still propagates.
                    await attachment.Disable().ConfigureAwait(false);
                }
                catch
                {
                    Logger.LogWarning(exception,
                    "An error occurred while disabling the {Attachment} attachment after failed attempt at attaching to {PlotCollector}",
                    attachment.Name, plotCollector.Name);
                }

                AttachmentFailed?.Invoke(this, new ELBELIA.Devices.ErrorEventArgs(Properties.Resource.PlotCollectorPluginFacade_WhenAttachmentIsEnabled_Attachment_failed_, exception));

                if (exception is not Exception ex)
                {
                    throw exception;
                }

                // Rethrows the original attach error with its original stack trace.
                ExceptionDispatchInfo.Capture(ex).Throw();
            }
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Assigning the collector that is already active does nothing. Otherwise the property is
    /// updated before the event is raised, and exceptions from handlers are logged rather than
    /// passed to the caller.
    /// </summary>
    private Task SetActivePlotCollectorInterface(IPlotCollector? plotCollector)
    {
        async Task SetActivePlotCollectorInterfacePrivate(IPlotCollector? plotCollector)
        {
            // Reference comparison: enabling the same collector twice raises
            // ActiveCollectorChanged only once.
            if (ActivePlotCollectorInterface == plotCollector)
            {
                return;
            }
            ActivePlotCollectorInterface = plotCollector;
            try
            {
                await WeakEventManager.InvokeAsync(this, nameof(ActiveCollectorChanged), new AsyncEventArgs()).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Errors occurred in event handlers when changing the active plot collector interface");
            }
        }

        return SetActivePlotCollectorInterfacePrivate(plotCollector);
    }
}
