/*
 * Waits for bundle detection once the prepare screen has appeared. After detection it jumps to the
 * section after "Prepare", or shows an error if the wait or the navigation throws.
 * DetectionComplete is set whatever the outcome, and it decides whether Next is enabled.
 */
using System;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using InstallerUI.Engine;
using InstallerUI.Messaging;
using DorneBex.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using WixToolset.BootstrapperApplicationApi;

namespace InstallerUI.ViewModels;

[Injectable(InjectAs.Transient)]
public partial class InstallPrepareViewModel : InstallViewModelBase<InstallPrepareMessage>
{
    private readonly Detector _detector;

    public InstallPrepareViewModel(Detector detector, IInstallationNavigator installationNavigator, ILoggerFactory loggerFactory) : base("Prepare", installationNavigator, loggerFactory)
    {
        _detector = detector ?? throw new ArgumentNullException(nameof(detector));
    }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    private bool _detectionComplete;

    protected override bool CanGoNext()
    {
        return DetectionComplete;
    }

    public override async Task OnAppeared(InstallPrepareMessage message)
    {
        await base.OnAppeared(message);
        
        // Started without awaiting, so OnAppeared returns while detection is still running.
        // SafeFireAndForget lets the task run unobserved.
        Task.Run(async () =>
        {
            try
            {
                await _detector.WaitForDetection();

                await Navigator.GoToNextSection("Prepare");
            }
            catch (Exception)
            {
                // This also catches failures from GoToNextSection, not only from detection.
                await Navigator.ShowError("An error occurred while preparing for installation");
            }
            finally
            {
                // Set in finally, so Next becomes enabled after both success and failure.
                DetectionComplete = true;
            }
        }).SafeFireAndForget();
    }
}
