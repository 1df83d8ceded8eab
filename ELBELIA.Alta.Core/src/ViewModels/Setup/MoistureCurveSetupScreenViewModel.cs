/*
 * Loads the moisture curves from the configuration service into a bindable list and handles the
 * user's copy, create, delete and edit actions on it. OnSelected subscribes once to string
 * messages and reloads the list through the dispatcher; a "RefreshMoistureCurves" message triggers
 * the same reload. Each reload builds a new list, reselects the curve with the same name as before
 * and marks which curve the service reports as active. Copy, delete and edit are enabled only
 * while a curve is selected, and any selection change re-evaluates all four commands. Creating a
 * curve is gated on the plugin's enabled state when the plugin is IEnableable.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using ELBELIA.Devices;
using ELBELIA.Devices.Calibration;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;
using System.Linq;
using IDispatcher = DorneBex.Mvvm.IDispatcher;
using Resource = ELBELIA.Alta.Properties.Resource;

namespace ELBELIA.Alta.ViewModels.Setup;

public partial class MoistureCurveSetupScreenViewModel : ViewModelBase
{
    private readonly IMoistureCurveConfigurable _moistureCurveConfigurable;
    /// <summary>
    /// This is not null-checked. Its roles are found by type tests: as IEnableable it gates
    /// creation, and its IGrainMeasurer cast (null when it does not match) is handed to the edit
    /// messages and the calibrator.
    /// </summary>
    private readonly object _pluginInterface;
    private readonly IAsyncDispatcher _dispatcher;
    private readonly ILoggerFactory _loggerFactory;
    /// <summary>
    /// This makes OnSelected subscribe to the messenger only once, however often the screen is
    /// selected.
    /// </summary>
    private bool _registered;

    /// <summary>
    /// The attributes re-raise CanExecute for the three selection-dependent commands, and
    /// OnSelectedCurveChanged also invalidates all four.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CopyMoistureCurveCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteMoistureCurveCommand))]
    [NotifyCanExecuteChangedFor(nameof(EditMoistureCurveCommand))]
    private MoistureCurveViewModel _selectedCurve;

    [ObservableProperty]
    private ObservableCollection<MoistureCurveViewModel> _moistureCurves = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="MoistureCurveSetupScreenViewModel"/> class.
    /// </summary>
    /// <param name="moistureCurveConfigurable">The host application's moisture curve configuration service</param>
    /// <param name="pluginInterface">The host device's sensor plugin interface</param>
    /// <param name="dispatcher">Dispatcher for issuing threaded actions</param>
    public MoistureCurveSetupScreenViewModel(
        IMoistureCurveConfigurable moistureCurveConfigurable,
        object pluginInterface,
        IAsyncDispatcher dispatcher,
        ILoggerFactory loggerFactory)
        : base(loggerFactory)
    {
        _moistureCurveConfigurable = moistureCurveConfigurable ?? throw new ArgumentNullException(nameof(moistureCurveConfigurable));
        _pluginInterface = pluginInterface;
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
    }

    /// <summary>
    /// Requests the updated list of available moisture curves
    /// </summary>
    public void GetMoistureCurves()
    {
        // The list is fully built before the collection is cleared, so if a service call throws,
        // the old entries stay in place.
        var curves = _moistureCurveConfigurable.GetAvailableMoistureCurveNames()
            .Select(curveName => new MoistureCurveViewModel(_moistureCurveConfigurable.GetCurve(curveName)))
            .ToList();

        MoistureCurves.Clear();
        MoistureCurves.AddRange(curves);

        foreach (var curve in curves)
        {
            // The match is by name, because every entry is a new view model. For example, if
            // "Wheat" was selected, the new "Wheat" entry takes its place.
            if (SelectedCurve?.Name == curve.Name)
            {
                if (!MoistureCurve.AreSame(SelectedCurve.Curve, curve.Curve))
                {
                    Logger.LogInformation(
                        "Updating selected curve to {Curve}\n previous: {SelectedCurve}",
                        curve.Curve,
                        SelectedCurve.Curve);
                    // Clearing first makes the next assignment count as a change. The generated
                    // setter compares through MoistureCurveViewModel.Equals, which compares the
                    // Curve objects, and would otherwise skip the update when they compare equal.
                    SelectedCurve = null;
                }

                SelectedCurve = curve;
            }

            // The active flag is recomputed on every reload from the service's current active
            // curve.
            curve.IsActive = _moistureCurveConfigurable.ActiveCurve == curve.Curve;
        }

        // This runs even if the selection is unchanged, because the create command depends on the
        // plugin's enabled state, which raises no notification here.
        InvalidateCommands();
    }

    /// <summary>
    /// Called when the screen using this view model is selected.
    /// </summary>
    public void OnSelected()
    {
        if (!_registered)
        {
            // The messenger holds the recipient weakly, so this subscription alone does not keep
            // the view model alive.
            WeakReferenceMessenger.Default.RegisterSafe<GenericMessage<string>>(this, OnNotificationReceived);
            _registered = true;
        }

        // The reload is marshalled through the dispatcher because it mutates the bound collection.
        _dispatcher.Invoke(GetMoistureCurves);
    }

    private bool CanCopyMoistureCurve() => IsMoistureCurveSelected();

    /// <summary>
    /// When the plugin is not IEnableable, including when it is null, creation is always allowed.
    /// </summary>
    private bool CanCreateNewMoistureCurve()
    {
        if (_pluginInterface is IEnableable enableable)
        {
            return enableable.IsEnabled;
        }

        return true;
    }

    private bool CanDeleteMoistureCurve() => IsMoistureCurveSelected();

    private bool CanEditMoistureCurve() => IsMoistureCurveSelected();

    /// <summary>
    /// Opens the edit screen with a copy of the currently selected curve
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCopyMoistureCurve))]
    private Task CopyMoistureCurve()
    {
        // This differs from the message in NavigateToEditSelectedMoistureCurve only in its second
        // flag.
        MoistureCurveEditMessage message = new(false, true, SelectedCurve.Curve, _moistureCurveConfigurable, _pluginInterface as IGrainMeasurer);
        return message.Show();
    }

    /// <summary>
    /// Launches the calibration process to create a new moisture curve
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCreateNewMoistureCurve))]
    private Task CreateNewMoistureCurve()
    {
        // The service's own calibrator is used when it has one; otherwise a new calibrator is
        // built on each call.
        var calibrator = _moistureCurveConfigurable.Calibrator ?? new MoistureCurveCalibrator(_moistureCurveConfigurable, _pluginInterface as IGrainMeasurer, _loggerFactory);

        return CalibratorViewModel.Show(calibrator, _pluginInterface);
    }

    /// <summary>
    /// The entry leaves the list only after the service delete succeeds. On failure the error is
    /// logged and shown, and the list and selection are left as they were.
    /// </summary>
    private async Task DeleteCurve(MoistureCurveViewModel moistureCurve)
    {
        try
        {
            await _moistureCurveConfigurable.DeleteCurve(moistureCurve.Name);
            // The overloaded == compares the wrapped curves, so an entry with an equal Curve
            // counts as the selection.
            if (moistureCurve == SelectedCurve)
            {
                SelectedCurve = null;
            }

            MoistureCurves.Remove(moistureCurve);
            OnPropertyChanged(nameof(MoistureCurves));
        }
        catch (Exception ex)
        {
            Logger.LogError(ex);
            await UserNotification.ShowError(
                Resource.MoistureCurveListItem_DeleteCurve_An_error_occurred_while_attempting_to_delete_the_moisture_curve_,
                Resource.MoistureCurveListItem_DeleteCurve_Error);
        }
    }

    [RelayCommand(CanExecute = nameof(CanDeleteMoistureCurve))]
    private void DeleteMoistureCurve()
    {
        if (SelectedCurve != null)
        {
            string message = string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Resource.MoistureCurveListItem_DeleteSelectedCurve_Are_you_sure_you_want_to_delete_the__0__moisture_curve_,
                SelectedCurve.Name);

            // The Yes action reads SelectedCurve when it runs, so it deletes whatever is selected
            // at confirmation time. No does nothing.
            UserNotificationPost.SendWarning(
                message,
                Resource.MoistureCurveListItem_DeleteSelectedCurve_Confirm_moisture_curve_delete,
                NotificationAction.ForAction(
                    () => DeleteCurve(SelectedCurve),
                    Resource.Yes_Button_Text,
                    true),
                NotificationAction.NoOp(Resource.No_Button_Text));
        }
    }

    /// <summary>
    /// Launches edit screen to edit existing curve
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanEditMoistureCurve))]
    private Task EditMoistureCurve()
    {
        // A curve made for the other sensor type prompts before editing; a compatible curve goes
        // straight to the edit screen.
        var isCompatible = _moistureCurveConfigurable.ValidateCurveType(SelectedCurve.Curve);

        if (!isCompatible)
        {
            string incompatibleTypeMessage = string.Format(
                Resource.MoistureCurveEditViewModel_SelectedCalibrationIntendedFor__0__ContinuePrompt,
                SelectedCurve.Curve.IsScio ? "SCiO" : "EM");

            // Show confirmation dialog
            return UserNotification.ShowWarning(
                incompatibleTypeMessage,
                Resource.MoistureCurveEditViewModel_IncompatibleCalibrationFile,
                NotificationAction.ForAction(
                    NavigateToEditSelectedMoistureCurve,
                    Resource.Yes,
                    true),
                NotificationAction.NoOp(Resource.No));
        }

        return NavigateToEditSelectedMoistureCurve();
    }

    private void InvalidateCommands()
    {
        CopyMoistureCurveCommand.InvalidateCanExecute();
        // The create command is included even though its condition does not depend on the
        // selection.
        CreateNewMoistureCurveCommand.InvalidateCanExecute();
        DeleteMoistureCurveCommand.InvalidateCanExecute();
        EditMoistureCurveCommand.InvalidateCanExecute();
    }

    private bool IsMoistureCurveSelected()
    {
        return SelectedCurve is not null;
    }

    private Task NavigateToEditSelectedMoistureCurve()
    {
        Logger.LogDebug("Editing {Curve}", SelectedCurve.Curve);
        MoistureCurveEditMessage args = new(false, false, SelectedCurve.Curve, _moistureCurveConfigurable, _pluginInterface as IGrainMeasurer);
        return args.Show();
    }

    private void OnNotificationReceived(object recipient, GenericMessage<string> message)
    {
        // Only this exact, case-sensitive content triggers a reload; other string messages are
        // ignored.
        if (message is not null && "RefreshMoistureCurves".Equals(message.Content, StringComparison.Ordinal))
        {
            _dispatcher.Invoke(GetMoistureCurves);
        }
    }

    partial void OnSelectedCurveChanged(MoistureCurveViewModel value) => InvalidateCommands();
}
