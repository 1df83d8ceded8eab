/*
 * Hosts a dialog of steps: the current step's view is shown as CurrentStepContent, and the
 * dialog's Back, Next and Ok commands forward to the current step's commands of the same names.
 * When CurrentStep changes, handlers move from the old step's commands to the new one's, so the
 * dialog's enabled states follow the step. Each step that has been current is kept so Dispose can
 * dispose it. Subclasses move between steps by calling LoadStep.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;
using System.Windows.Input;

namespace ELBELIA.Alta;

/// <summary>
/// Base ViewModel for a dialog which orchestrates a sequence of steps.
/// </summary>
public abstract partial class WizardLightboxViewModel<T, TStep> : ScreenViewModel<T> where T : class, IScreenChangeMessage where TStep : WizardStep
{
    #region Fields

    [ObservableProperty]
    private TStep _currentStep;

    [ObservableProperty]
    private IView _currentStepContent;

    /// <summary>
    /// Holds each distinct step that has been current, and is filled only by OnCurrentStepChanged.
    /// </summary>
    private readonly List<TStep> _steps = new();

    #endregion

    #region Constructors

    protected WizardLightboxViewModel()
    {
    }

    protected WizardLightboxViewModel(ILogger<WizardLightboxViewModel<T, TStep>> logger) : base(logger)
    {
    }

    protected WizardLightboxViewModel(ILoggerFactory loggerFactory) : base(loggerFactory)
    {
    }

    #endregion

    #region Methods

    /// <summary>
    /// Hides the dialog.
    /// </summary>
    [RelayCommand]
    public Task Close() => Message.TryHide();

    /// <summary>
    /// Disposes every step that was ever current, not just the one shown now.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        foreach (var step in _steps)
        {
            step.Dispose();
        }
        _steps.Clear();
    }

    protected virtual void InvalidateCommands()
    {
        OkCommand.InvalidateCanExecute();
        BackCommand.InvalidateCanExecute();
        NextCommand.InvalidateCanExecute();
    }

    /// <summary>
    /// CurrentStep is set first, so handlers are wired and the step is registered before its view
    /// loads. Until the await completes, the previous step's view stays shown.
    /// </summary>
    protected async Task LoadStep(TStep step)
    {
        CurrentStep = step;
        CurrentStepContent = await step.GetView();
    }

    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private Task Back() => CurrentStep.BackCommand.ExecuteAsync();

    /// <summary>
    /// With no current step, all three dialog commands are disabled.
    /// </summary>
    private bool CanGoBack() =>
        CurrentStep != null && CurrentStep.BackCommand.CanExecute(null);

    private bool CanGoNext() =>
        CurrentStep != null && CurrentStep.NextCommand.CanExecute(null);

    private bool CanSelectOk() =>
        CurrentStep != null && CurrentStep.OkCommand.CanExecute(null);

    [RelayCommand(CanExecute = nameof(CanGoNext))]
    private Task Next() => CurrentStep.NextCommand.ExecuteAsync();

    [RelayCommand(CanExecute = nameof(CanSelectOk))]
    private async Task Ok() {
        // The dialog hides only after the step's Ok finishes; if that call throws, the dialog
        // stays open.
        await CurrentStep.OkCommand.ExecuteAsync();
        await Message.TryHide();
    }

    private void OnCurrentStep_BackCommand_CanExecuteChanged(object sender, EventArgs e) => BackCommand.InvalidateCanExecute();

    private void OnCurrentStep_NextCommand_CanExecuteChanged(object sender, EventArgs e) => NextCommand.InvalidateCanExecute();

    private void OnCurrentStep_OkCommand_CanExecuteChanged(object sender, EventArgs e) => OkCommand.InvalidateCanExecute();

    /// <summary>
    /// When a CanExecute of the current step changes, it is relayed to the dialog command of the
    /// same name, so their enabled states stay in sync.
    /// </summary>
    partial void OnCurrentStepChanged(TStep oldValue, TStep newValue)
    {
        // The old step is unhooked first, so a replaced step no longer affects the dialog's
        // commands.
        if (oldValue != null) {
            oldValue.BackCommand.CanExecuteChanged -= OnCurrentStep_BackCommand_CanExecuteChanged;
            oldValue.NextCommand.CanExecuteChanged -= OnCurrentStep_NextCommand_CanExecuteChanged;
            oldValue.OkCommand.CanExecuteChanged -= OnCurrentStep_OkCommand_CanExecuteChanged;
        }
        if (newValue == null) {
            return;
        }
        newValue.BackCommand.CanExecuteChanged += OnCurrentStep_BackCommand_CanExecuteChanged;
        newValue.NextCommand.CanExecuteChanged += OnCurrentStep_NextCommand_CanExecuteChanged;
        newValue.OkCommand.CanExecuteChanged += OnCurrentStep_OkCommand_CanExecuteChanged;
        // The check stops a step that becomes current again from being added, and so disposed,
        // twice.
        if (!_steps.Contains(newValue)) {
            _steps.Add(newValue);
        }
        // The new step's CanExecute states may differ from the old one's, so all three commands
        // are refreshed at once.
        InvalidateCommands();
    }

    #endregion
}
