using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.ViewModels;
using ELBELIA.Alta.Views;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Logging;
using Microsoft.Extensions.Logging;
using AsyncAwaitBestPractices;
using ELBELIA.Alta.Properties;

namespace ELBELIA.Alta.NoteTaking;

/// <summary>
/// Describes a specific instance of a date trait found on a row within a form on a <see cref="MapEditorViewModel"/> screen.
/// </summary>
public partial class DateTimeTraitData : TraitDataViewModel
{
    private readonly IFloatingTenKey _floatingTenKey;

    /// <summary>
    /// The generated setter calls OnDateValueChanged, which may save and move unless
    /// SetDateValueWithoutMove is set first.
    /// </summary>
    [ObservableProperty]
    private DateTime? _dateValue;
    /// <summary>
    /// Set after a calendar click so that the focus bounce which follows goes back to this note
    /// instead of keeping the picker focused.
    /// </summary>
    private bool _preventFocus;

    /// <summary>
    /// Creates an instance.
    /// </summary>
    public DateTimeTraitData(
        Trait trait,
        TraitData traitData,
        IFloatingTenKey floatingTenKey,
        INoteTakingNavigator noteTakingNavigator,
        IMapStorageAccess mapStorageAccess,
        IIdentifierContext identifierContext,
        IBackupLog backupLogger,
        ILogger<DateTimeTraitData> logger)

        : base(trait, traitData, noteTakingNavigator, mapStorageAccess, identifierContext, backupLogger, logger)
    
    { _floatingTenKey = floatingTenKey ?? throw new ArgumentNullException(nameof(floatingTenKey)); }

    /// <summary>
    /// Detects if there are data validation errors for specified properties on this object.
    /// </summary>
    /// <param name="columnName">Name of the column/property.</param>
    /// <returns>string.Empty or a resource string with an error message.</returns>
    public override string this[string columnName] {
        get {
            // Error is reset on every query, so it only ever reflects the last column asked about.
            Error = string.Empty;

            if (columnName.Equals(nameof(DateValue)) && !CanSaveValue())
                Error = Resource.TraitDataViewModel_this_Invalid_Trait_Value;

            return Error;
        }
    }

    /// <summary>
    /// Prevents savings after a Date was selected
    /// </summary>
    protected bool SetDateValueWithoutMove { get; set; }

    /// <summary>
    /// Handles controlling the calendar area when a key is pressed.
    /// </summary>
    /// <param name="e">Arguments.</param>
    /// <param name="tenKey">Floating ten key.</param>
    public static void HandleDateTimeKeyPress(KeyPressArgs e, IFloatingTenKey tenKey) {
        var vm = tenKey.ViewModel;

        // While the selector is open, the keypad drives it; + - * and the separator are swallowed
        // as no-ops, but e.Handled is left false for them.
        if (vm.ShowDateSelector)
            switch (e.Key) {
                case Key.Multiply: break;
                case Key.Add: break;
                case Key.Separator: break;
                case Key.Subtract: break;
                case Key.NumPad0:
                    // When a move command cannot run, the key stays unhandled and falls through to
                    // the normal input.
                    if (vm.KeyZeroCommand.CanExecute(null)) {
                        vm.KeyZeroCommand.Execute(null);
                        e.Handled = true;
                        return;
                    }
                    break;
                case Key.NumPad1:
                    if (vm.MoveNextMonthCommand.CanExecute(null)) {
                        // The matching part is checked before moving so the selector shows which
                        // part changed.
                        vm.IsMonthChecked = true;
                        vm.MoveNextMonthCommand.Execute(null);
                        e.Handled = true;
                        return;
                    }
                    break;
                case Key.NumPad2:
                    if (vm.MoveNextDayCommand.CanExecute(null)) {
                        vm.IsDayChecked = true;
                        vm.MoveNextDayCommand.Execute(null);
                        e.Handled = true;
                        return;
                    }
                    break;
                case Key.NumPad3:
                    if (vm.MoveNextYearCommand.CanExecute(null)) {
                        vm.IsYearChecked = true;
                        vm.MoveNextYearCommand.Execute(null);
                        e.Handled = true;
                        return;
                    }
                    break;
                case Key.NumPad4:
                    vm.IsMonthChecked = true;
                    e.Handled = true;
                    return;
                case Key.NumPad5:
                    vm.IsDayChecked = true;
                    e.Handled = true;
                    return;
                case Key.NumPad6:
                    vm.IsYearChecked = true;
                    e.Handled = true;
                    return;
                case Key.NumPad7:
                    if (vm.MovePreviousMonthCommand.CanExecute(null)) {
                        vm.IsMonthChecked = true;
                        vm.MovePreviousMonthCommand.Execute(null);
                        e.Handled = true;
                        return;
                    }
                    break;
                case Key.NumPad8:
                    if (vm.MovePreviousDayCommand.CanExecute(null)) {
                        vm.IsDayChecked = true;
                        vm.MovePreviousDayCommand.Execute(null);
                        e.Handled = true;
                        return;
                    }
                    break;
                case Key.NumPad9:
                    if (vm.MovePreviousYearCommand.CanExecute(null)) {
                        vm.IsYearChecked = true;
                        vm.MovePreviousYearCommand.Execute(null);
                        e.Handled = true;
                        return;
                    }
                    break;
                case Key.Decimal:
                case Key.OemPeriod:
                    // Decimal or period toggles the selector in both states, so the same key opens
                    // and closes it.
                    vm.ShowDateSelector = !vm.ShowDateSelector;
                    e.Handled = true;
                    return;
            }
        else switch (e.Key) {
                case Key.Decimal:
                case Key.OemPeriod:
                    vm.ShowDateSelector = !vm.ShowDateSelector;
                    e.Handled = true;
                    return;
            }
    }

    /// <summary>
    /// Called when 'Enter' key is pressed 
    /// </summary>
    /// <param name="keyPressArgs">Event args from 'PreviewKeyDown'</param>
    /// <returns>A task to wait on.</returns>
    public override async Task OnEnterPress(KeyPressArgs keyPressArgs) {
        // Set before the assignment so OnDateValueChanged does not start a second save and move
        // alongside the one below.
        SetDateValueWithoutMove = true;
        // Set value to entered date of current date
        DateValue = _floatingTenKey.ViewModel.ShowDateSelector
            ? _floatingTenKey.ViewModel.SelectedDate
            : DateTime.Now;
        SetDateValueWithoutMove = false;

        // Save and move
        await SaveAndMoveNext();
    }

    /// <summary>
    /// See <see cref="TraitDataViewModel.CanSaveValue"/>.
    /// </summary>
    protected override bool CanSaveValue() {
        // A null date fails validation, so the indexer reports an error while the field is empty.
        return DateValue != null;
    }

    /// <summary>
    /// Called when a user presses a key onscreen.
    /// </summary>
    /// <param name="e">Arguments.</param>
    protected override Task PreviewKeyDown(KeyPressArgs e) {
        HandleDateTimeKeyPress(e, _floatingTenKey);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Saves the data's value without changing the selected notes.
    /// </summary>
    protected override async Task Save() {
        // Clearing the date deletes the stored plot value instead of saving an empty one.
        if (DateValue != null)
            await MapStorageAccess.Storage.SavePlotData(DateValue.Value, TraitData.TraitKey);
        else
            await MapStorageAccess.Storage.DeletePlotData(TraitData.TraitKey);
    }

    /// <summary>
    /// Sets the value without cause the note to navigate to the next one.
    /// </summary>
    protected override void SetValueWithoutMove(object? value) {
        if (value is DateTime date) {
            // Set in both branches before assigning so that loading a value never triggers a save
            // and move.
            SetDateValueWithoutMove = true;
            DateValue = date;
            SetDateValueWithoutMove = false;
        }
        else {
            SetDateValueWithoutMove = true;
            DateValue = null;
            SetDateValueWithoutMove = false;

            // Null is a normal clear; any other non-date value is logged and the field is cleared.
            if (value != null)
                Logger.LogWarning("Failed to set {Value} to dateTime trait", value);
        }
    }

    /// <summary>
    /// Handled the value changing in a string format.
    /// </summary>
    protected override Task StringValueChanged(string value) => Task.CompletedTask;

    /// <summary>
    /// Handles the <see cref="DatePicker.GotFocus"/> event.
    /// </summary>
    /// <param name="e"></param>
    [RelayCommand]
    private void OnDatePickerGotFocus(KeyboardFocusChangedEventArgs e) {

        if (_preventFocus) {
            Logger.LogDebug(
                "Prevented focus {Range}, {Row} {Trait}",
                TraitData.TraitKey.PlotKey.PlotRange,
                TraitData.TraitKey.PlotKey.PlotRow,
                TraitData.TraitKey.TraitName);

            // The focus is swallowed and the flag reset, so only the first focus after a click is
            // redirected.
            e.Handled = true;
            _preventFocus = false;
            NotesNavigator.SetCurrent(TraitData.TraitKey);
        }
        else HasFocus = true;
    }

    private void OnMouseUp(object sender, MouseButtonEventArgs e) {
        if (sender is CalendarDayButton button)
            button.MouseUp -= OnMouseUp;

        // Fire and forget, so _preventFocus is set before the save finishes, and before the focus
        // event that the click causes.
        SaveAndMoveNext().SafeFireAndForget();

        _preventFocus = true;
    }

    partial void OnDateValueChanged(DateTime? value) {
        // The string form uses the current culture's default DateTime format.
        StringValue = DateValue.HasValue ? DateValue.ToString() : null;

        // The flag is consumed once: it is cleared after every change, so each no-move assignment
        // needs it set again.
        if (!SetDateValueWithoutMove && CanSaveValue())
            SaveAndMoveNext().SafeFireAndForget();

        SetDateValueWithoutMove = false;
    }
}
