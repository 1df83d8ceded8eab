/*
 * Implements the base-class hooks for this module: its names, starting and stopping a background
 * diagnostics poll, passing error and warning notices to the device given to the constructor, and
 * loading or saving settings. EnableDiagnosticsCore creates the cancellation source and poll task,
 * and DisableDiagnosticsCore later cancels, awaits and clears them, so the two share those fields
 * and work as a pair. RefreshSettingsCore reloads settings and then re-runs Initialize only while
 * connected.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Properties;
using ELBELIA.Devices.Scio;
using ELBELIA.Devices.Scio.Api;
using ELBELIA.Devices.VCG.Commands;
using ELBELIA.Devices.VCG.DeviceProperties;
using ELBELIA.Devices.VCG.Emulator.H3;
using ELBELIA.Devices.VCG.Properties;
using DorneBex.Core.Units;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace ELBELIA.Devices.VCG.Scio;

public partial class ScioModule
{
    /// <summary>
    /// Returns default, which is null for this interface type, so no description provider is
    /// supplied.
    /// </summary>
    public override IDescriptionProvider DescriptionProvider => default;

    public override string DisplayName => Resource.ScioModule_SCiO_NIR_Sensor;

    public override string ModuleName => "Scio Module";

    /// <inheritdoc />
    protected override async Task DisableDiagnosticsCore()
    {
        try
        {
            // Cancelling first ends the poll loop's delay and its while test, so the await below
            // can complete.
            _diagnosticsPollingCancellation?.Cancel();
            // Copied to a local so the await uses the task seen now even if the field is changed
            // meanwhile.
            var task = _diagnosticsPollingTask;
            if (task is not null)
            {
                try
                {
                    // Any exception from the poll task is swallowed so disabling does not fail and
                    // the cleanup below runs.
                    await task.ConfigureAwait(false);
                }
                catch
                {
                    // ignore cancellation exceptions
                }
            }
        }
        finally
        {
            // Cleared in finally so a later enable starts from a fresh source and task even if
            // awaiting threw.
            _diagnosticsPollingTask = null;
            _diagnosticsPollingCancellation?.Dispose();
            _diagnosticsPollingCancellation = null;
        }
    }

    /// <inheritdoc />
    protected override Task EnableDiagnosticsCore()
    {
        // Must exist before the task starts, because the lambda reads this field's token when it
        // runs.
        _diagnosticsPollingCancellation = new CancellationTokenSource();
        // Task.Run puts the poll loop off the caller's path; the method returns at once and keeps
        // the task for DisableDiagnosticsCore to await.
        _diagnosticsPollingTask = Task.Run(() => PollDiagnostics(_diagnosticsPollingCancellation.Token));
        return Task.CompletedTask;
    }

    /// <summary>
    ///     Event raised when this object generates a error.
    /// </summary>
    /// <param name="e">Event data.</param>
    protected void RaiseErrorOccurred(ErrorEventArgs e) => _h3.NotifyErrorOccurred(e);

    /// <summary>
    ///     Event raised when this object generates a warning.
    /// </summary>
    /// <param name="e">Event data.</param>
    protected void RaiseWarningOccurred(WarningEventArgs e) => _h3.NotifyWarningOccurred(e);

    /// <inheritdoc />
    protected override async Task RefreshSettingsCore()
    {
        ScioSettings.Load(this);

        // Initialize calls the sensor service API, so it is skipped while disconnected.
        if (IsConnected)
        {
            await Initialize().ConfigureAwait(false);
        }
    }

    /// <inheritdoc />
    protected override Task SaveSettingsCore()
    {
        Logger.LogInformation("Saving SCiO module settings.");
        ScioSettings.Save(this);
        Logger.LogInformation("SCiO module settings saved.");

        return Task.CompletedTask;
    }
}
