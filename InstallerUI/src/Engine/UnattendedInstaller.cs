using Microsoft.Extensions.Logging;
using WixToolset.BootstrapperApplicationApi;
using WixToolset.Dtf.WindowsInstaller;

namespace InstallerUI.Engine;

/// <summary>
/// Plans and applies a launch action without any screen (quiet and silent runs) and turns the
/// engine's apply status into the installation result.
/// </summary>
public class UnattendedInstaller
{
    public UnattendedInstaller(IInstallationBootstrapper bootstrapper, Planner planner, ILogger<UnattendedInstaller> logger)
    {
        _bootstrapper = bootstrapper ?? throw new ArgumentNullException(nameof(bootstrapper));
        _planner = planner ?? throw new ArgumentNullException(nameof(planner));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Completes when the engine reports that apply is complete. A failed plan throws
    /// <see cref="InstallerException"/>.
    /// </summary>
    public async Task<ActionResult> PlanAndApply(LaunchAction action)
    {
        var applied = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        void WhenApplyCompletes(object? sender, ApplyCompleteEventArgs e) => applied.TrySetResult(e.Status);

        _bootstrapper.ApplyComplete += WhenApplyCompletes;
        try
        {
            _logger.LogInformation("Planning and applying {LaunchAction} without UI", action);
            _bootstrapper.Engine.PlanAndApply(_planner, action, _bootstrapper.WindowHandle);

            var status = await applied.Task.ConfigureAwait(false);
            _logger.LogInformation("Apply complete. Status: {Status}", status);

            // As on the progress screen, bundled plug-ins are added only after a successful Install or Repair.
            if (status >= 0 && action is LaunchAction.Install or LaunchAction.Repair)
            {
                new BundledPluginsInstaller(_bootstrapper.Engine, _logger).InstallDeviceBundles();
            }

            // A negative HRESULT is a failure.
            return status >= 0 ? ActionResult.Success : ActionResult.Failure;
        }
        finally
        {
            _bootstrapper.ApplyComplete -= WhenApplyCompletes;
        }
    }

    private readonly IInstallationBootstrapper _bootstrapper;
    private readonly Planner _planner;
    private readonly ILogger<UnattendedInstaller> _logger;
}
