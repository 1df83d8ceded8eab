/*
 * Drives the install progress page by turning bundle engine events from the installer into two
 * status messages and two percentages bound to the view, and by logging each event's details. The
 * constructor subscribes every handler. When the page appears, Install starts planning on a
 * thread-pool task, and the engine then calls back through the cache, execute and apply handlers.
 * The _busy flag, shared by Install and the apply handlers, answers shutdown confirmation
 * requests. When apply completes, a successful Install or Repair also installs bundled plugins. In
 * Embedded, Passive or Full display, the recorded install result then decides between raising an
 * error and navigating on.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using InstallerUI.Engine;
using InstallerUI.Messaging;
using InstallerUI.Properties;
using DorneBex.Core;
using DorneBex.Mvvm.Notification;
using WixToolset.BootstrapperApplicationApi;
using WixToolset.Dtf.WindowsInstaller;
using CachePackageCompleteEventArgs = WixToolset.BootstrapperApplicationApi.CachePackageCompleteEventArgs;
using ExecuteCompleteEventArgs = WixToolset.BootstrapperApplicationApi.ExecuteCompleteEventArgs;
using ExecuteFilesInUseEventArgs = WixToolset.BootstrapperApplicationApi.ExecuteFilesInUseEventArgs;
using ExecuteMsiMessageEventArgs = WixToolset.BootstrapperApplicationApi.ExecuteMsiMessageEventArgs;
using ExecutePackageBeginEventArgs = WixToolset.BootstrapperApplicationApi.ExecutePackageBeginEventArgs;
using ExecutePackageCompleteEventArgs = WixToolset.BootstrapperApplicationApi.ExecutePackageCompleteEventArgs;
using LogLevel = WixToolset.BootstrapperApplicationApi.LogLevel;
using ELBELIA.Alta.Properties;
using Microsoft.Extensions.Logging;
using Mirus.Installer.Plans;
using Package = InstallerUI.Engine.Package;
using PlanCompleteEventArgs = WixToolset.BootstrapperApplicationApi.PlanCompleteEventArgs;

namespace InstallerUI.ViewModels;

[Injectable(InjectAs.Transient)]
public partial class InstallProgressViewModel : InstallViewModelBase<InstallProgressMessage>
{
    #region Constants and Readonly Fields

    /// <summary>
    /// Composite format whose single slot takes the verb, so Resource.Acquiring yields that text
    /// followed by "...".
    /// </summary>
    private const string EllipsesFormat = "{0}...";

    /// <summary>
    /// Two slots: the verb, then the package display name, giving "&lt;verb&gt; &lt;name&gt;...".
    /// </summary>
    private const string EllipsesFormatWithPackage = "{0} {1}...";

    /// <summary>
    /// Source of every engine event handled here, and of the Bundle, Action, Command, Engine and
    /// install result that the handlers read.
    /// </summary>
    private readonly MirusInstaller _installer;

    private readonly ILoggerFactory _loggerFactory;

    #endregion Constants and Readonly Fields

    #region Fields

    /// <summary>
    /// True from the start of Install or ApplyBegin until ApplyComplete, or until Install fails;
    /// reported in reply to the shutdown confirmation message.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Status text and percentage for the cache (acquire/prepare) phase; the generated
    /// AcquireMessage and AcquirePercent properties notify the view.
    /// </summary>
    [ObservableProperty]
    private string _acquireMessage;

    [ObservableProperty]
    private double _acquirePercent;

    /// <summary>
    /// Status text and percentage for the execute phase, including the plugin installs run after
    /// apply.
    /// </summary>
    [ObservableProperty]
    private string _progressMessage;

    [ObservableProperty]
    private double _progressPercent;

    #endregion Fields

    #region Constructors and Destructor

    public InstallProgressViewModel(MirusInstaller installer, IInstallationNavigator installationNavigator, ILoggerFactory loggerFactory) : base("Progress", installationNavigator, loggerFactory)
    {
        _installer = installer ?? throw new ArgumentNullException(nameof(installer));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));

        // Lets other parts of the UI ask, through the weak messenger, whether closing now would
        // interrupt work.
        WeakReferenceMessenger.Default.RegisterSafe<NotificationMessageAction<bool>>(this, HandleNotificationMessageAction);

        // Handlers are attached once here, so events may arrive before OnAppeared; they only
        // update bindable state and log.
        installer.ExecuteMsiMessage += WhenExecuteMsiMessage;
        installer.ExecutePackageBegin += WhenExecutionOfPackageBegins;
        installer.ExecutePackageComplete += WhenExecutionOfPackageCompletes;
        installer.ApplyBegin += WhenApplyBegins;
        installer.ApplyComplete += WhenApplyCompletes;
        installer.Error += WhenErrorOccurs;
        installer.ExecuteComplete += WhenExecuteComplete;
        installer.ExecuteProgress += WhenExecuteProgressChanges;

        installer.CacheAcquireBegin += WhenCacheAcquireBegins;
        installer.CacheAcquireComplete += WhenCacheAcquireIsComplete;
        installer.CacheBegin += WhenCacheBegins;
        installer.CachePackageBegin += WhenCachePackageBegins;
        installer.CachePackageComplete += WhenCachePackageIsComplete;
        installer.CacheAcquireProgress += WhenCacheProgressChanges;
        installer.CacheComplete += WhenCacheIsComplete;
        installer.ExecuteFilesInUse += WhenFilesAreInUse;
        installer.PlanComplete += WhenPlanningIsComplete;

        // Seeds the acquire line with the preparing text. The message shows a package name only if
        // FindPackage finds one for the id.
        SetPrepareMessage(string.Empty);
    }

    #endregion Constructors and Destructor

    #region Public and Private Methods

    /// <summary>
    /// The user can never advance manually; the page leaves only through GoNext or RaiseError after
    /// apply.
    /// </summary>
    protected override bool CanGoNext() => false;

    #endregion Public and Private Methods

    #region Event Handling

    private void HandleNotificationMessageAction(object recipient, NotificationMessageAction<bool> message)
    {
        // The comparison is exact, so the sender must use this same string; the callback receives
        // _busy, true while work is under way.
        if (message.Notification == "ConfirmSutdown")
        {
            message.Execute(_busy);
        }
    }

    /// <summary>
    /// The assignment after the lookup decides the result. A found package with DisplayName "Core"
    /// gives "&lt;Acquiring&gt; Core...", and no match gives "&lt;Acquiring&gt;...".
    /// </summary>
    private void SetAcquireMessage(string? packageId)
    {
        if (string.IsNullOrEmpty(packageId))
        {
            AcquireMessage = string.Format(EllipsesFormat, Resource.Acquiring);
        }

        var package = _installer.Bundle.FindPackage(packageId!);

        AcquireMessage = package is not null
            ? string.Format(EllipsesFormatWithPackage, Resource.Acquiring, package.DisplayName)
            : string.Format(EllipsesFormat, Resource.Acquiring);
    }

    private void SetBundleInstallMessage(string? bundleName)
    {
        // Called back by InstallDeviceBundles. A null or empty name shows the plural plugins text;
        // a name such as "X" shows "<Installing> X <Plugin>...".
        ProgressMessage = string.IsNullOrEmpty(bundleName)
            ? $"{Resources.InstallingApplyMessage} {Resource.Plugins}..."
            : $"{Resources.InstallingApplyMessage} {bundleName} {Resource.Plugin}...";
    }

    private void SetPackageApplyMessage(string? packageId)
    {
        var format = EllipsesFormat;

        if (!string.IsNullOrEmpty(packageId))
        {
            var package = _installer.Bundle.FindPackage(packageId);

            // The display name is built into the format itself, leaving {0} for the verb chosen
            // below.
            format = package is not null
                ? "{0} " + $"{package.DisplayName}..."
                : EllipsesFormat;
        }

        switch (_installer.Action)
        {
            case LaunchAction.Uninstall:
                ProgressMessage = string.Format(format, Resources.UninstallingApplyMessage);
                break;

            case LaunchAction.Install:
                // An install counts as an upgrade when the bundle is already installed or the
                // related operation is a major upgrade.
                if (_installer.Bundle.Installed || _installer.Bundle.Operation == RelatedOperation.MajorUpgrade)
                {
                    ProgressMessage = string.Format(format, Resources.UpgradingApplyMessage);
                }
                else
                {
                    ProgressMessage = string.Format(format, Resources.InstallingApplyMessage);
                }

                break;

            case LaunchAction.Modify:
                ProgressMessage = string.Format(format, Resources.ModifyingApplyMessage);
                break;

            case LaunchAction.Repair:
                ProgressMessage = string.Format(format, Resources.ReparingApplyMessage);
                break;

            // Any other launch action falls back to the generic apply text.
            default:
                ProgressMessage = string.Format(format, Resources.DefaultApplyMessage);
                break;
        }
    }

    private void SetPrepareMessage(string? packageId)
    {
        if (string.IsNullOrEmpty(packageId))
        {
            AcquireMessage = string.Format(EllipsesFormat, Resource.Preparing);
        }

        // As in SetAcquireMessage, the package name appears only when FindPackage returns a
        // package.
        var package = _installer.Bundle.FindPackage(packageId!);

        AcquireMessage = package is not null
            ? string.Format(EllipsesFormatWithPackage, Resource.Preparing, package.DisplayName)
            : string.Format(EllipsesFormat, Resource.Preparing);
    }

    private void WhenApplyBegins(object? sender, ApplyBeginEventArgs e)
    {
        Logger.LogInformation("Beginning apply of packages.");
        // Set again here because apply may follow without Install having run in this instance.
        _busy = true;
    }

    private void WhenApplyCompletes(object? sender, ApplyCompleteEventArgs e)
    {
        Logger.LogInformation("Apply complete.");
        Logger.LogInformation("Status: {0}", e.Status);
        Logger.LogInformation("Result: {0}", e.HResult);
        Logger.LogInformation("Restart Requested: {0}", e.Restart);

        // Plugin installation runs only when the engine reported success for the apply.
        if (e.Status.Succeeded())
        {
            var action = _installer.Action;
            if (action is LaunchAction.Repair or LaunchAction.Install)
            {
                // Runs synchronously on the engine's callback thread, so _busy stays true and the
                // page stays up until every bundled plugin is handled.
                var pluginsInstaller = new BundledPluginsInstaller(_installer.Engine, Logger);

                pluginsInstaller.InstallDeviceBundles(SetBundleInstallMessage);

                // Replaces the last plugin message with the plain action text.
                SetPackageApplyMessage(string.Empty);
            }
            else
            {
                _installer.LogToEngine(LogLevel.Standard, "Skipping bundle install. Launch action is not install.");
                Logger.LogInformation("Skipping bundle install. Launch action is not install.");
            }
        }

        _busy = false;

        // In any other display mode, ApplyComplete only updates state and logging: no result is
        // set and no navigation happens.
        if (Display.Embedded == _installer.Command.Display || Display.Passive == _installer.Command.Display || Display.Full == _installer.Command.Display)
        {
            ProgressPercent = 100;

            // A UserExit or Failure recorded earlier, such as by WhenErrorOccurs, means an error
            // was already raised, so this step is skipped.
            if (_installer.InstallResult is not ActionResult.UserExit and not ActionResult.Failure)
            {
                // TrySetInstallResult may leave an earlier value in place, so the result is read
                // back below rather than assumed.
                _installer.TrySetInstallResult(e.Status.Succeeded() ? ActionResult.Success : ActionResult.Failure);

                if (_installer.InstallResult == ActionResult.Failure)
                {
                    RaiseError(Resources.UnknownErrorExitMessage).SafeFireAndForget();
                    return;
                }

                _installer.LogToEngine(LogLevel.Verbose, $"Installation complete. Display mode: {_installer.Command.Display}");

                // Fire-and-forget keeps the engine callback from blocking on navigation.
                GoNext().SafeFireAndForget();
            }
        }
    }

    private void WhenCacheAcquireBegins(object? sender, CacheAcquireBeginEventArgs e)
    {
        // Shows the package being acquired, if the id resolves to a bundle package.
        SetAcquireMessage(e.PackageOrContainerId);

        Logger.LogInformation("Cache acquire beginning.");
        Logger.LogInformation("Package Container ID: {0}.", e.PackageOrContainerId);
        Logger.LogInformation("Payload ID: {0}.", e.PayloadId);
        Logger.LogInformation("Source: {0}.", e.Source);
        Logger.LogInformation("Results: {0}.", e.HResult);
    }

    private void WhenCacheAcquireIsComplete(object? sender, CacheAcquireCompleteEventArgs e)
    {
        // Resets the line to the generic acquiring text between acquisitions.
        SetAcquireMessage(string.Empty);

        Logger.LogInformation("Cache acquire complete.");
        Logger.LogInformation("Package Container ID: {0}.", e.PackageOrContainerId);
        Logger.LogInformation("Payload ID: {0}.", e.PayloadId);
        Logger.LogInformation("Status: {0}.", e.Status);
        Logger.LogInformation("Results: {0}.", e.HResult);
    }

    private void WhenCacheBegins(object? sender, CacheBeginEventArgs e)
    {
        Logger.LogInformation("Cache beginning.");
    }

    private void WhenCacheIsComplete(object? sender, CacheCompleteEventArgs e)
    {
        Logger.LogInformation("Cache complete.");
        // Forces the bar to full, even if the last progress event reported less.
        AcquirePercent = 100;
    }

    private void WhenCachePackageBegins(object? sender, CachePackageBeginEventArgs e)
    {
        SetPrepareMessage(e.PackageId);

        Logger.LogInformation("Caching Package: {0}.", e.PackageId);
        Logger.LogInformation("Number Of Payloads To Cache: {0}.", e.CachePayloads);
        Logger.LogInformation("Package Cache Size: {0}.", e.PackageCacheSize);
        Logger.LogInformation("Result: {0}.", e.HResult);
    }

    private void WhenCachePackageIsComplete(object? sender, CachePackageCompleteEventArgs e)
    {
        SetPrepareMessage(string.Empty);

        Logger.LogInformation("Finished Caching Package: {0}.", e.PackageId);
        Logger.LogInformation("Status: {0}.", e.Status);
        Logger.LogInformation("Result: {0}.", e.HResult);
    }

    private void WhenCacheProgressChanges(object? sender, CacheAcquireProgressEventArgs e)
    {
        // The bar only moves forward: after 40, a later report of 35 is ignored and 45 is applied.
        if (e.OverallPercentage >= AcquirePercent)
        {
            AcquirePercent = e.OverallPercentage;
        }
    }

    private void WhenErrorOccurs(object? sender, ErrorEventArgs e)
    {
        Logger.LogError("An error occurred.");
        Logger.LogError("Error Message: {0}", e.ErrorMessage);
        Logger.LogError("Error Type: {0}.", e.ErrorType);
        Logger.LogError("Error Code: {0}.", e.ErrorCode);
        Logger.LogError("Package With Error: {0}.", e.PackageId);

        if (e.Data.Count > 0)
        {
            Logger.LogInformation("Data from e:");

            foreach (var item in e.Data)
            {
                Logger.LogInformation(item);
            }
        }

        Logger.LogError("UIHint: {0}.", e.UIHint);
        Logger.LogError("Result: {0}.", e.Result);

        // The two installer package types append a newline and the engine's own message to their
        // format; unlisted types get the unknown-error text.
        var errorMessage = e.ErrorType switch
        {
            ErrorType.Elevation => Resources.ElevationErrorExitMessage,
            ErrorType.WindowsInstaller => string.Format(Resources.WindowsInstallerErrorExitMessageFormat, Environment.NewLine, e.ErrorMessage),
            ErrorType.ExePackage => string.Format(Resources.ExePackageErrorExitMessageFormat, Environment.NewLine, e.ErrorMessage),
            ErrorType.HttpServerAuthentication => Resources.HttpServerAuthenticationErrorExitMessage,
            ErrorType.HttpProxyAuthentication => Resources.HttpProxyAuthenticationErrorExitMessage,
            _ => Resources.UnknownErrorExitMessage
        };

        // Windows Installer code 1602 means the user cancelled, so the result is recorded as
        // UserExit rather than Failure; either value later stops ApplyComplete from navigating.
        _installer.TrySetInstallResult(e.ErrorCode == 1602 ? ActionResult.UserExit : ActionResult.Failure);
        RaiseError(errorMessage).SafeFireAndForget();
    }

    private void WhenExecuteComplete(object? sender, ExecuteCompleteEventArgs e)
    {
        Logger.LogInformation("Execution complete.");
        // Completes the execute bar, whatever the last progress value was.
        ProgressPercent = 100;
    }

    /// <summary>
    /// Used only for logging; the message result is left as the engine set it.
    /// </summary>
    private void WhenExecuteMsiMessage(object? sender, ExecuteMsiMessageEventArgs e)
    {
        Logger.LogInformation("Executing MSI.");
        Logger.LogInformation("Message: {0}", e.Message);
        Logger.LogInformation("Message Type: {0}", e.MessageType);
        Logger.LogInformation("Data");

        foreach (var data in e.Data)
        {
            Logger.LogInformation(data);
        }

        Logger.LogInformation("UIHint: {0}", e.UIHint);
        Logger.LogInformation("Package Id: {0}", e.PackageId);
        Logger.LogInformation("Result: {0}", e.Result);
    }

    private void WhenExecuteProgressChanges(object? sender, ExecuteProgressEventArgs e)
    {
        // Same forward-only rule as the acquire bar.
        if (e.OverallPercentage >= ProgressPercent)
        {
            ProgressPercent = e.OverallPercentage;
        }
    }

    private void WhenExecutionOfPackageBegins(object? sender, ExecutePackageBeginEventArgs e)
    {
        // Names the package being executed; completion below resets the line to the plain action
        // text.
        SetPackageApplyMessage(e.PackageId);
    }

    private void WhenExecutionOfPackageCompletes(object? sender, ExecutePackageCompleteEventArgs e)
    {
        SetPackageApplyMessage(string.Empty);
    }

    private void WhenFilesAreInUse(object? sender, ExecuteFilesInUseEventArgs e)
    {
        // Tells the engine to continue without prompting about files in use.
        e.Result = Result.Ignore;
    }

    private void WhenPlanningIsComplete(object? sender, PlanCompleteEventArgs e)
    {
        // Shows the action text as soon as planning ends, before any package starts executing.
        SetPackageApplyMessage(string.Empty);
    }
    #endregion Event Handling

    #region Base class overrides

    public override async Task OnAppeared(InstallProgressMessage message)
    {
        // Base setup runs first so navigation state is ready before work starts.
        await base.OnAppeared(message);

        // Started without awaiting so the UI thread is not held; failures are handled inside
        // Install.
        Task.Run(Install).SafeFireAndForget();
    }


    private async Task Install()
    {
        try
        {
            // Marks the page busy before planning, so a shutdown request made during planning is
            // answered with true.
            _busy = true;

            var planner = new MirusPlanner(_installer,
                _installer.Engine,
                _installer.Bundle,
                _loggerFactory.CreateLogger<MirusPlanner>());

            // Hands the plan and the chosen launch action to the installer. Progress then arrives
            // through the event handlers rather than through this call.
            _installer.StartInstallation(planner, _installer.Action);
        }
        catch (Exception e)
        {
            // Only exceptions thrown synchronously by planner creation or StartInstallation reach
            // here. The flag is cleared first so the error path is not reported as busy.
            _busy = false;
            await RaiseError(e.Message, e);
        }
    }

    #endregion
}
