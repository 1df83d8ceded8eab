/*
 * Drives a device calibration screen as a sequence of calibration states, shown in a lightbox
 * message. When the screen appears, it takes the device and calibrator from the message and asks
 * the calibrator for a first state under a ten-second limit. Each later state comes from the
 * Transition command. UpdateState copies each new state's message, data, settings and video into
 * bindable properties and moves event subscriptions from the old state to the new one. Tare and
 * diagnostics commands are offered only when the device object implements the matching interface.
 * Every command's availability is rechecked through InvalidateCommands after anything that can
 * change it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta.Calibration;
using ELBELIA.Alta.Setup;
using ELBELIA.Alta.ViewModels.Setup;
using ELBELIA.Devices;
using ELBELIA.Devices.Calibration;
using ELBELIA.Devices.DeviceProperties;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.ViewModels;

[Injectable(InjectAs.Transient)]
public partial class CalibratorViewModel : ScreenViewModel<CalibratorScreenMessage>
{
    /// <summary>
    /// Time limit in seconds for loading the first state and for each transition; the cancellation
    /// source fires after this and the error view shows the time-out message.
    /// </summary>
    private const int MaxTime = 10;

    private readonly ILoggerFactory _loggerFactory;

    /// <summary>
    /// Set from the screen message in OnAppeared. Most commands dereference it with the
    /// null-forgiving operator, so they assume OnAppeared has run.
    /// </summary>
    private ICalibrator? _calibrator;

    /// <summary>
    /// Backing value for CanTransition, copied from the state in UpdateState. The getter also reads
    /// the live state value, so the property is true if either one is true.
    /// </summary>
    private bool _canTransition;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPortraitVideo))]
    private ICalibrationState? _currentState;

    [ObservableProperty]
    private CalibrationVisibleView _currentView;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasData))]
    private IList<DevicePropertyViewModel>? _dataProperties;

    /// <summary>
    /// The message's plugin interface. Tare, diagnostics and setting descriptions are enabled only
    /// by testing which interfaces this object implements.
    /// </summary>
    private object? _device;

    [ObservableProperty]
    private string? _displayMessage;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private bool _hasError;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSettings))]
    private ObservableCollection<Tuple<IDeviceSetting, IPersistableSetupItem>>? _settingProperties;

    /// <summary>
    /// Picked again in UpdateState from the device and passed to every setting view model that is
    /// created, including those added later by UpdateSettings.
    /// </summary>
    private IDescriptionProvider? _settingsProviderDescriptionProvider;

    /// <summary>
    /// Optional replacement for ICalibrator.StartCalibration, used when the first state is loaded,
    /// including the reload after Back.
    /// </summary>
    private Func<ICalibrator, ICalibrationState>? _startProc;

    [ObservableProperty]
    private bool _taring;

    /// <summary>
    /// Exists only while a start or a transition is running; both paths dispose it and set it to
    /// null when they finish, and CancelCalibration cancels it if it is present.
    /// </summary>
    private CancellationTokenSource? _tokenSource;

    [ObservableProperty]
    private bool _transitioning;

    [ObservableProperty]
    private string? _transitionMessage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasVideo))]
    [NotifyPropertyChangedFor(nameof(HasPortraitVideo))]
    private string? _videoPath;

    public CalibratorViewModel(ILoggerFactory loggerFactory)
        : base(loggerFactory)
    {
        _loggerFactory = loggerFactory;
    }

    public bool CanTransition
    {
        get => _canTransition || (CurrentState?.CanTransition ?? false);
        private set => SetProperty(ref _canTransition, value);
    }

    public bool HasData => DataProperties?.Count > 0;

    /// <summary>
    /// True only when the state is the concrete CalibrationState class with IsPortraitVideo set and
    /// a video file exists.
    /// </summary>
    public bool HasPortraitVideo => HasVideo && CurrentState is CalibrationState { IsPortraitVideo: true };

    public bool HasSettings => SettingProperties?.Count > 0;

    /// <summary>
    /// Checks the file system each time the property is read, so a path to a file that is missing
    /// counts as no video.
    /// </summary>
    public bool HasVideo => !string.IsNullOrEmpty(VideoPath) && File.Exists(VideoPath);

    public bool Loading => CurrentView == CalibrationVisibleView.Loading;

    public string Title => _calibrator?.Name ?? string.Empty;

    /// <summary>
    /// Replaced with a new watcher in each UpdateState; the setting view models of the current
    /// state are created against it.
    /// </summary>
    protected SettingWatcher? SettingWatcher { get; set; }

    /// <summary>
    /// Builds the screen message without showing it; startProc, when given, is used instead of the
    /// calibrator's StartCalibration.
    /// </summary>
    public static CalibratorScreenMessage GetLightboxMessage(
        ICalibrator calibrator,
        object pluginInterface,
        Func<ICalibrator, ICalibrationState>? startProc = null) =>
        new(pluginInterface, calibrator, startProc);

    /// <summary>
    /// Shows the message and returns it once the Show call completes.
    /// </summary>
    public static async Task<CalibratorScreenMessage> Show(
        ICalibrator calibrator,
        object pluginInterface,
        Func<ICalibrator, ICalibrationState>? startProc = null)
    {
        var message = GetLightboxMessage(calibrator, pluginInterface, startProc);
        await message.Show().ConfigureAwait(false);
        return message;
    }

    /// <summary>
    /// Clears the bound state before hiding. Setting DataProperties to null also disposes the old
    /// data view models through OnDataPropertiesChanging.
    /// </summary>
    public Task Hide()
    {
        DataProperties = null;
        SettingProperties = null;
        Transitioning = false;
        HasError = false;
        TransitionMessage = string.Empty;
        DisplayMessage = string.Empty;
        VideoPath = null;

        return Message.TryHide();
    }

    public override async Task OnAppeared(CalibratorScreenMessage message)
    {
        await base.OnAppeared(message).ConfigureAwait(false);

        _device = message.PluginInterface;
        _calibrator = message.Calibrator;
        _startProc = message.StartProc;

        // Tare progress is followed through the device event so the Taring flag can block closing
        // while a tare runs; OnDisappearing removes the handler.
        if (_device is ITarableDevice tarableDevice)
        {
            tarableDevice.IsTareInProgressChanged += OnIsTareInProgressChanged;
        }

        // Title reads _calibrator, which was only assigned just above, so the binding is told to
        // read it again.
        OnPropertyChanged(nameof(Title));
        await StartCalibration().ConfigureAwait(false);
    }

    private void OnIsTareInProgressChanged(object? sender, EventArgs e)
    {
        if (sender is not ITarableDevice tarableDevice)
        {
            return;
        }

        Taring = tarableDevice.IsTareInProgress;
    }

    public override async Task OnDisappearing(CalibratorScreenMessage message, CancelEventArgs cancelEventArgs)
    {
        // Closing is refused while a tare is in progress, and the calibration keeps its state.
        if (Taring)
        {
            cancelEventArgs.Cancel = true;
            return;
        }

        await CancelCalibration().ConfigureAwait(false);

        _tokenSource?.Dispose();

        if (_device is ITarableDevice tarableDevice)
        {
            tarableDevice.IsTareInProgressChanged -= OnIsTareInProgressChanged;
        }

        await base.OnDisappearing(message, cancelEventArgs).ConfigureAwait(false);
    }

    /// <summary>
    /// Enabled only after an error; it cancels the current run and starts the calibration again
    /// from the first state.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private async Task Back()
    {
        await CancelCalibration().ConfigureAwait(false);
        await StartCalibration().ConfigureAwait(false);
    }

    /// <summary>
    /// Cancels the pending start or transition first, then asks the calibrator to cancel. Any
    /// failure is logged and turns on the error view; it is not rethrown.
    /// </summary>
    private async Task CancelCalibration()
    {
        try
        {
            if (_tokenSource is not null)
            {
                await _tokenSource.CancelAsync().ConfigureAwait(false);
            }

            await (_calibrator?.CancelCalibration() ?? Task.CompletedTask).ConfigureAwait(false);
        }
        catch (Exception exc)
        {
            HasError = true;
            Logger.LogError(exc);
        }
    }

    private bool CanExecuteTransition()
    {
        // Blocks a transition while one is running, on error, while loading, and whenever the
        // diagnostics or error view is showing.
        if (!CanTransition || Transitioning || HasError || Loading || CurrentView != CalibrationVisibleView.Calibration)
        {
            return false;
        }

        // always revalidate the setting properties
        if (SettingProperties?.Any(sp => sp.Item2.IsInvalid) == true)
        {
            return false;
        }

        // A state's custom view model, when present, decides alone; the state's own CanTransition
        // is not read in that case.
        if (CurrentState?.CustomView is IView { ViewModel: ICustomCalibrationViewModel viewModel })
        {
            return viewModel.CanExecuteTransition();
        }

        return CurrentState?.CanTransition ?? true;
    }

    private bool CanFinishCalibration()
    {
        // After an error, finishing is always allowed so the user can leave; FinishCalibration
        // then cancels instead of completing.
        if (HasError)
        {
            return true;
        }

        // Finishing is allowed only when no transition is pending or possible and the state allows
        // exit.
        return !Transitioning && !CanTransition && !Loading && CurrentState!.CanExitCalibration;
    }

    private bool CanGoBack() => HasError;

    private bool CanTare() => !Transitioning && !Taring && _device is ITarableDevice;

    private bool CanToggleDiagnostics()
    {
        // Diagnostics can be toggled only on a device that provides them, with no transition
        // possible or running and no error.
        var toggleable = _device is IDiagnosticsProvider && CanTransition is false && Transitioning is false && HasError is false;
        if (toggleable)
        {
            toggleable = CurrentView is not CalibrationVisibleView.Loading and not CalibrationVisibleView.Error;
        }

        return toggleable && !Taring && (CurrentState?.CanToggleView ?? true);
    }

    /// <summary>
    /// Unlike FinishCalibration, Close always cancels instead of completing, and it does nothing
    /// while a tare runs.
    /// </summary>
    [RelayCommand]
    private async Task Close()
    {
        if (Taring)
        {
            return;
        }

        await CancelCalibration().ConfigureAwait(false);
        await Hide().ConfigureAwait(false);
    }

    [RelayCommand(CanExecute = nameof(CanFinishCalibration))]
    private async Task FinishCalibration()
    {
        try
        {
            if (!HasError)
            {
                // Completion runs first; when the calibrator asks for a tare afterwards, the tare
                // runs before the finally block hides the screen. The return still passes through
                // that finally.
                await _calibrator!.CompleteCalibration().ConfigureAwait(false);
                if (_calibrator.TareOnCompletion)
                {
                    Transitioning = true;
                    TransitionMessage = Properties.Resource.Cal_TaringTransitionMessage;
                    await TareAsync().ConfigureAwait(false);
                    return;
                }
            }
            else
            {
                await CancelCalibration().ConfigureAwait(false);
            }
        }
        finally
        {
            await Hide().ConfigureAwait(false);
        }
    }

    private Task<ICalibrationState> GetStartCalibrationState(CancellationToken cancellationToken)
    {
        // Runs the start procedure on the thread pool. WaitAsync makes the returned task fail with
        // a cancellation once the token fires, even if the start work does not observe the token
        // itself.
        return Task.Run(
            () => _startProc?.Invoke(_calibrator!) ?? _calibrator!.StartCalibration(),
            cancellationToken).WaitAsync(cancellationToken);
    }

    /// <summary>
    /// Each command's CanExecute depends on state that changes outside the command system, so all
    /// five are rechecked together.
    /// </summary>
    private void InvalidateCommands()
    {
        BackCommand.InvalidateCanExecute();
        FinishCalibrationCommand.InvalidateCanExecute();
        TareCommand.InvalidateCanExecute();
        ToggleDiagnosticsCommand.InvalidateCanExecute();
        TransitionCommand.InvalidateCanExecute();
    }

    private void OnCalibrationStatePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only CanTransition affects this view model; other state property changes are ignored.
        if (e.PropertyName is nameof(ICalibrationState.CanTransition))
        {
            OnPropertyChanged(nameof(CanTransition));
            InvalidateCommands();
        }
    }

    private void OnCustomCalibrationViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        OnPropertyChanged(nameof(CanTransition));
        InvalidateCommands();
    }

    private void OnSettingIsInvalidChanged(object? sender, EventArgs e)
    {
        InvalidateCommands();
    }

    private void OnSettingViewModelValueChanged(object? sender, ValueChangedEventArgs<object?> e)
    {
        // The sender is always a DeviceSettingViewModel, because this handler is attached only to
        // those. The state can preview the new value before it is saved, and transition
        // availability is then rechecked.
        CurrentState?.PreviewSettingChanged(((DeviceSettingViewModel)sender!).Setting, e.NewValue);
        InvalidateCommands();
    }

    private async Task StartCalibration()
    {
        try
        {
            // HasError is reset before the view is set to Loading, because any change to HasError
            // moves the view to Error through OnHasErrorChanged.
            HasError = false;
            ErrorMessage = string.Empty;
            CurrentView = CalibrationVisibleView.Loading;
            _tokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(MaxTime));

            try
            {
                var calibrationState = await GetStartCalibrationState(_tokenSource.Token).ConfigureAwait(false);
                UpdateState(calibrationState);
                // UpdateState sets HasError when the calibrator returns no state; the view is then
                // left on Error instead of showing an empty calibration.
                if (!HasError)
                {
                    CurrentView = CalibrationVisibleView.Calibration;
                }
            }
            finally
            {
                // Disposed and cleared even on failure, so CancelCalibration never calls
                // CancelAsync on a source that is already disposed.
                _tokenSource?.Dispose();
                _tokenSource = null;
            }
        }
        catch (OperationCanceledException ex)
        {
            // Covers both the ten-second time-out and a cancel from CancelCalibration; both show
            // the time-out message.
            Logger.LogError(ex);
            HasError = true;
            ErrorMessage = Properties.Resource.TheCalibrationFailedToLoadDueToATimeOut;
        }
        catch (Exception exc)
        {
            Logger.LogError(exc);

            HasError = true;
            // Uses the exception's own text when it has one, otherwise a generic load failure
            // message.
            ErrorMessage = string.IsNullOrEmpty(exc.Message)
                ? Properties.Resource.TheCalibrationFailedToLoad
                : exc.Message;
        }
        finally
        {
            InvalidateCommands();
        }
    }

    [RelayCommand(CanExecute = nameof(CanTare))]
    private Task Tare() => TareAsync();

    private async Task TareAsync()
    {
        // A progress message covers the whole tare and is hidden in the outer finally block, even
        // when the tare fails.
        var message = await ProgressMessage.ShowAsync(Properties.Resource.Cal_TaringTransitionMessage).ConfigureAwait(false);
        try
        {
            Taring = true;
            var diagnosticsProvider = _device as IDiagnosticsProvider;
            // The diagnostics state is captured before the tare so the finally block can put it
            // back afterwards.
            var diagnosticsWasEnabled = diagnosticsProvider?.IsDiagnosticsEnabled == true;
            try
            {
                if (_device is ITarableDevice tarable)
                {
                    await Task.Run(async () =>
                    {
                        // Diagnostics are switched off before taring and the work runs on the
                        // thread pool. A failure of the tare itself is shown to the user here and
                        // is not rethrown.
                        await (diagnosticsProvider?.DisableDiagnostics() ?? Task.CompletedTask).ConfigureAwait(false);
                        try
                        {
                            await tarable.Tare().ConfigureAwait(false);
                        }
                        catch (Exception exc)
                        {
                            await UserNotification.ShowError(
                                    exc.Message,
                                    Properties.Resource.ConfigurationFailed)
                                .ConfigureAwait(false);
                        }
                    }).ConfigureAwait(false);
                }
            }
            catch (DeviceCommandException exc)
            {
                Logger.LogError(exc);

                await UserNotification.ShowError(exc.Message, Properties.Resource.CalibrationViewModel_Tare_Tare_Error)
                    .ConfigureAwait(false);
            }
            finally
            {
                InvalidateCommands();

                // Puts diagnostics back to how they were before the tare: enabled again if they
                // were on, otherwise switched off explicitly.
                if (diagnosticsWasEnabled)
                {
                    await diagnosticsProvider!.EnableDiagnostics().ConfigureAwait(false);
                }
                else if (diagnosticsProvider is not null)
                {
                    await diagnosticsProvider.DisableDiagnostics().ConfigureAwait(false);
                }
            }
        }
        finally
        {
            // Taring is cleared before the commands are rechecked, so Tare and ToggleDiagnostics
            // become available again.
            Taring = false;
            InvalidateCommands();
            await message.TryHide().ConfigureAwait(false);
        }
    }

    [RelayCommand(CanExecute = nameof(CanToggleDiagnostics))]
    private async Task ToggleDiagnostics()
    {
        if (_device is not IDiagnosticsProvider diagnostics)
        {
            return;
        }

        // Switches only between the calibration and diagnostics views; any other view throws.
        // CanToggleDiagnostics keeps the command disabled in the loading and error views.
        CurrentView = CurrentView switch
        {
            CalibrationVisibleView.Calibration => CalibrationVisibleView.Diagnostics,
            CalibrationVisibleView.Diagnostics => CalibrationVisibleView.Calibration,
            _ => throw new ArgumentOutOfRangeException(),
        };

        // The device's diagnostics follow the view: on while the diagnostics view shows, off when
        // returning to calibration.
        if (CurrentView is CalibrationVisibleView.Diagnostics)
        {
            await diagnostics.EnableDiagnostics().ConfigureAwait(false);
        }
        else
        {
            await diagnostics.DisableDiagnostics().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Moves the calibration on to the next state. A transition that reports an error keeps the
    /// current state and shows the error; a transition that runs past MaxTime fails with the
    /// time-out error.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanExecuteTransition))]
    private async Task Transition()
    {
        // Transitioning is set and the commands are rechecked before the first await, so the
        // transition cannot be started twice while one is running.
        Transitioning = true;
        InvalidateCommands();
        _tokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(MaxTime));
        try
        {
            var transition = await TransitionToNextState(_tokenSource.Token).ConfigureAwait(false);
            if (transition.Exception is not null || !string.IsNullOrEmpty(transition.ErrorMessage))
            {
                Logger.LogError(transition.Exception, "Calibration transition failed: {ErrorMessage}", transition.ErrorMessage);
                HasError = true;
                // When the result has both an error message and an exception, the message wins;
                // the exception's text is used only when the message is null.
                ErrorMessage = transition.ErrorMessage ?? transition.Exception!.Message;
            }
            else
            {
                UpdateState(transition.NextState);
            }
        }
        catch (OperationCanceledException ex)
        {
            Logger.LogError(ex);
            HasError = true;
            ErrorMessage = Properties.Resource.TheCalibrationFailedToLoadDueToATimeOut;
        }
        finally
        {
            _tokenSource.Dispose();
            _tokenSource = null;
            // Cleanup runs on every path, including errors and time-outs, so the commands are
            // rechecked with Transitioning cleared.
            Transitioning = false;
            InvalidateCommands();
        }
    }

    private async Task<ICalibrationStateTransition> TransitionToNextState(CancellationToken cancellationToken)
    {
        // The state's Transition runs on the thread pool and receives the time-out token itself.
        var transition = await Task.Run(() => CurrentState!.Transition(cancellationToken))
            .ConfigureAwait(false);

        if (transition.NextState is IAsyncCalibrationState asyncCalibrationState)
        {
            // An asynchronous next state is initialized before it is returned, so UpdateState
            // reads it fully set up. This call is not given the token.
            await asyncCalibrationState.Initialize().ConfigureAwait(false);
        }

        return transition;
    }

    /// <summary>
    /// Brings SettingProperties in line with the state's current setting list and keeps existing
    /// view models for settings that remain. For example, with current settings A and B and a new
    /// list B and C, A is unsubscribed and dropped, B keeps its view model, and C gets a new one.
    /// Requires SettingProperties to be non-null, which UpdateState ensures before it attaches the
    /// handler that calls this.
    /// </summary>
    private void UpdateSettings(ObservableCollection<IDeviceSetting> list)
    {
        var remainingExistingViewModels = SettingProperties!.ExceptBy(list, s => s.Item1);
        remainingExistingViewModels
            .Select(pair => pair.Item2)
            .OfType<DeviceSettingViewModel>()
            .ForEach(s => { s.ValueChanged -= OnSettingViewModelValueChanged; });
        // A new collection is assigned, so the SettingProperties change notification fires and
        // HasSettings is recalculated.
        SettingProperties = new ObservableCollection<Tuple<IDeviceSetting, IPersistableSetupItem>>(
            SettingProperties.Except(remainingExistingViewModels));

        // Lazy query: new view models are created and subscribed only when AddRange enumerates it,
        // after the removals above.
        var newProperties = list
            .Except(SettingProperties.Select(s => s.Item1))
            .Select(setting =>
            {
                var viewModel = DeviceSettingViewModel.GetViewModel(
                    setting,
                    SettingWatcher!,
                    _settingsProviderDescriptionProvider,
                    _loggerFactory);

                viewModel.ValueChanged += OnSettingViewModelValueChanged;

                return new Tuple<IDeviceSetting, IPersistableSetupItem>(
                    setting,
                    viewModel);
            });

        SettingProperties.AddRange(newProperties);
        // AddRange changes the collection without assigning the property, so both notifications
        // are raised by hand.
        OnPropertyChanged(nameof(HasSettings));
        OnPropertyChanged(nameof(SettingProperties));
    }

    private void UnsubscribeCustomCalibrationViewModel()
    {
        // Only view models deriving from ViewModelBase are watched; other custom view models are
        // still asked in CanExecuteTransition but raise no updates here.
        if (CurrentState?.CustomView is IView { ViewModel: ICustomCalibrationViewModel viewModel })
        {
            if (viewModel is ViewModelBase viewModelBase)
            {
                viewModelBase.PropertyChanged -= OnCustomCalibrationViewModelPropertyChanged;
            }
        }
    }

    private void SubscribeCustomCalibrationViewModel()
    {
        if (CurrentState?.CustomView is IView { ViewModel: ICustomCalibrationViewModel viewModel })
        {
            if (viewModel is ViewModelBase viewModelBase)
            {
                viewModelBase.PropertyChanged += OnCustomCalibrationViewModelPropertyChanged;
            }
        }
    }

    private void UpdateState(ICalibrationState calibrationState)
    {
        // Handlers are removed while CurrentState still points at the old state, because
        // UnsubscribeCustomCalibrationViewModel reads CurrentState.
        if (CurrentState is not null)
        {
            CurrentState.PropertyChanged -= OnCalibrationStatePropertyChanged;
            UnsubscribeCustomCalibrationViewModel();
        }

        CurrentState = calibrationState;

        // A null state from the calibrator becomes a visible error; subscriptions and bound values
        // from the previous state are left as they were.
        if (CurrentState is null)
        {
            HasError = true;
            ErrorMessage =
                Properties.Resource.CalibratorViewModel_UpdateState_Calibration_failed_due_to_an_empty_state_being_returned_from_the_calibrator;
            return;
        }

        CurrentState.PropertyChanged += OnCalibrationStatePropertyChanged;
        SubscribeCustomCalibrationViewModel();

        OnPropertyChanged(nameof(CanTransition));
        DisplayMessage = calibrationState.Message;
        TransitionMessage = calibrationState.TransitionMessage;
        // Assigning a new list disposes the previous data view models through
        // OnDataPropertiesChanging.
        DataProperties = [..calibrationState.DataProperties.Select(dataProperty => new DevicePropertyViewModel(dataProperty))];

        if (SettingWatcher is not null)
        {
            // The old watcher is detached so its validity changes no longer recheck commands once
            // it is replaced.
            SettingWatcher.IsInvalidChanged -= OnSettingIsInvalidChanged;
        }

        SettingWatcher = new SettingWatcher();
        SettingWatcher.IsInvalidChanged += OnSettingIsInvalidChanged;

        // IDevice is tested first, so a device that implements both interfaces uses its IDevice
        // description provider.
        _settingsProviderDescriptionProvider = _device switch
        {
            IDevice d => d.DescriptionProvider,
            ISettingsProvider s => s.DescriptionProvider,
            _ => null,
        };

        // Handlers on the previous setting view models are removed before the list is replaced, so
        // edits to old view models do not reach the new state.
        SettingProperties?
            .Select(pair => pair.Item2)
            .OfType<DeviceSettingViewModel>()
            .ForEach(vm => { vm.ValueChanged -= OnSettingViewModelValueChanged; });
        SettingProperties = [
            ..calibrationState.SettingProperties.Select(settingProperty =>
                new Tuple<IDeviceSetting, IPersistableSetupItem>(
                    settingProperty,
                    DeviceSettingViewModel.GetViewModel(
                        settingProperty,
                        SettingWatcher,
                        _settingsProviderDescriptionProvider,
                        _loggerFactory)))
            ];

        SettingProperties
            .Select(pair => pair.Item2)
            .OfType<DeviceSettingViewModel>()
            .ForEach(vm => { vm.ValueChanged += OnSettingViewModelValueChanged; });

        // Later changes to the state's setting collection are merged through UpdateSettings
        // instead of rebuilding the whole list.
        calibrationState.SettingProperties.CollectionChanged += (_, _) =>
            UpdateSettings(calibrationState.SettingProperties);

        // The watcher tracks the validity of this state's setting view models, and its changes
        // lead to OnSettingIsInvalidChanged.
        SettingWatcher.ValidChildren = [.. SettingProperties.Select(s => s.Item2)];
        VideoPath = calibrationState.VideoPath;
        // Goes through the private setter, so a change notification is raised and the command
        // recheck below sees the new value.
        CanTransition = calibrationState.CanTransition;
        InvalidateCommands();
    }

    /// <summary>
    /// Runs before the new list is stored, so every item of the list being replaced is disposed,
    /// including when the list is cleared to null.
    /// </summary>
    partial void OnDataPropertiesChanging(IList<DevicePropertyViewModel>? oldValue, IList<DevicePropertyViewModel>? newValue)
    {
        oldValue?.ForEach(property => property.Dispose());
    }

    /// <summary>
    /// Runs on any change of HasError, including a reset to false, so callers that clear an error
    /// must set the view they want afterwards.
    /// </summary>
    partial void OnHasErrorChanged(bool value)
    {
        CurrentView = CalibrationVisibleView.Error;
    }

    partial void OnTransitionMessageChanged(string? value)
    {
        // Each transition message is logged, including the empty message set by Hide.
        Logger.LogInformation("TransitionMessage: {Message}", value);
    }
}
