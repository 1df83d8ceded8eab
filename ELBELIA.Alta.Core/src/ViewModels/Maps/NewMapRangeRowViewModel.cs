/*
 * A dialog view model that collects the size, numbering increments and starting numbers of a
 * range-row map, checks each value against fixed bounds, and creates the map when confirmed.
 * OnAppeared sets the header, hands the Ok command to the incoming message and validates every
 * field. Ok shows a cancellable progress message and runs _mapCreate.CreateRangeRow on the thread
 * pool with a request factory taken from the message. It then closes the dialog with the new
 * project identifier, or with false if cancelled or failed.
 */
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta.Storage.System;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Mvvm.ViewModel.Validation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.ViewModels.Maps;

[Injectable(InjectAs.Transient)]
public partial class NewMapRangeRowViewModel
    (MapCreate mapCreate,
    ILogger<NewMapRangeRowViewModel> logger)
    : ScreenViewModel<NewMapRangeRowMessage>(logger)
{
    /// <summary>
    /// These bounds and defaults feed the Range attributes below; every default lies inside its
    /// bounds, so a freshly opened dialog passes validation.
    /// </summary>
    public const uint RangesDeepMinimum = 1;
    public const uint RangesDeepMaximum = 999;
    public const uint RangesDeepDefault = 10;
    public const uint PlotsWideMinimum = 1;
    public const uint PlotsWideMaximum = 999;
    public const uint PlotsWideDefault = 10;

    public const uint RangeIncrementMinimum = 1;
    public const uint RangeIncrementMaximum = 999;
    public const uint RangeIncrementDefault = 1;
    public const uint PlotIncrementMinimum = 1;
    public const uint PlotIncrementMaximum = 999;
    public const uint PlotIncrementDefault = 1;

    /// <summary>
    /// Starting numbers may be 0, while counts and increments have a minimum of 1.
    /// </summary>
    public const uint StartingRangeMinimum = 0;
    public const uint StartingRangeMaximum = 999;
    public const uint StartingRangeDefault = 1;
    public const uint StartingPlotMinimum = 0;
    public const uint StartingPlotMaximum = 999;
    public const uint StartingPlotDefault = 1;

    private readonly MapCreate _mapCreate = mapCreate
        ?? throw new ArgumentNullException(nameof(mapCreate));

    /// <summary>
    /// Each property raises CanExecuteChanged on OkCommand and is validated against its Range when
    /// set. An out-of-range value, such as 1000 for RangesDeep, adds an error and disables Ok.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OkCommand))]
    [NotifyDataErrorInfo]
    [Range(RangesDeepMinimum, RangesDeepMaximum, ErrorMessageResourceName = nameof(Properties.Resource.Validation_0_Must_Be_Between_1_2), ErrorMessageResourceType = typeof(Properties.Resource), ErrorArgumentsResourceType = typeof(Properties.Resource), ErrorArguments = ["RangesDeep", RangesDeepMinimum, RangesDeepMaximum])]
    private uint _rangesDeep = RangesDeepDefault;
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OkCommand))]
    [NotifyDataErrorInfo]
    [Range(PlotsWideMinimum, PlotsWideMaximum, ErrorMessageResourceName = nameof(Properties.Resource.Validation_0_Must_Be_Between_1_2), ErrorMessageResourceType = typeof(Properties.Resource), ErrorArgumentsResourceType = typeof(Properties.Resource), ErrorArguments = ["PlotsWide", PlotsWideMinimum, PlotsWideMaximum])]
    private uint _plotsWide = PlotsWideDefault;
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OkCommand))]
    [NotifyDataErrorInfo]
    [Range(RangeIncrementMinimum, RangeIncrementMaximum, ErrorMessageResourceName = nameof(Properties.Resource.Validation_0_Must_Be_Between_1_2), ErrorMessageResourceType = typeof(Properties.Resource), ErrorArgumentsResourceType = typeof(Properties.Resource), ErrorArguments = ["RangeIncrement", RangeIncrementMinimum, RangeIncrementMaximum])]
    private uint _rangeIncrement = RangeIncrementDefault;
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OkCommand))]
    [NotifyDataErrorInfo]
    [Range(PlotIncrementMinimum, PlotIncrementMaximum, ErrorMessageResourceName = nameof(Properties.Resource.Validation_0_Must_Be_Between_1_2), ErrorMessageResourceType = typeof(Properties.Resource), ErrorArgumentsResourceType = typeof(Properties.Resource), ErrorArguments = ["PlotIncrement", PlotIncrementMinimum, PlotIncrementMaximum])]
    private uint _plotIncrement = PlotIncrementDefault;
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OkCommand))]
    [NotifyDataErrorInfo]
    [Range(StartingRangeMinimum, StartingRangeMaximum, ErrorMessageResourceName = nameof(Properties.Resource.Validation_0_Must_Be_Between_1_2), ErrorMessageResourceType = typeof(Properties.Resource), ErrorArgumentsResourceType = typeof(Properties.Resource), ErrorArguments = ["StartingRange", StartingRangeMinimum, StartingRangeMaximum])]
    private uint _startingRange = StartingRangeDefault;
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OkCommand))]
    [NotifyDataErrorInfo]
    [Range(StartingPlotMinimum, StartingPlotMaximum, ErrorMessageResourceName = nameof(Properties.Resource.Validation_0_Must_Be_Between_1_2), ErrorMessageResourceType = typeof(Properties.Resource), ErrorArgumentsResourceType = typeof(Properties.Resource), ErrorArguments = ["StartingPlot", StartingPlotMinimum, StartingPlotMaximum])]
    private uint _startingPlot = StartingPlotDefault;

    public override async Task OnAppeared(NewMapRangeRowMessage message)
    {
        await base.OnAppeared(message);

        // The header joins the localized new-map text and the name carried in the message with " -
        // ".
        Message.Header = Properties.Resource.NewMapViewModel_ResetNewMap_New_Map + " - " + Message.NewMapName;
        Message.OkCommand = OkCommand;
        // Validating all fields up front fills HasErrors, so CanSelectOk reflects the defaults
        // before the user edits anything.
        ValidateAllProperties();
    }

    private bool CanSelectOk()
    {
        // Ok is enabled only while no property has a validation error.
        return !HasErrors;
    }

    [RelayCommand(CanExecute = nameof(CanSelectOk))]
    private async Task Ok()
    {
        // The same token source goes to the progress message and to Task.Run. The token given to
        // Task.Run only stops the work from starting if it is already cancelled; CreateRangeRow
        // itself does not receive it.
        using var cts = new CancellationTokenSource();
        // progress stays null until ShowAsync returns, which is why finally checks for null before
        // disposing.
        ProgressMessage? progress = null;

        try
        {
            progress = await ProgressMessage.ShowAsync(Properties.Resource.Creating_map_project, cancellationTokenSource: cts).ConfigureAwait(false);
            // Adapts the message's BuildCreateMapRequest to the factory shape CreateRangeRow
            // expects, capturing progress so storage work can report to the shown message.
            ELBELIA.Alta.Storage.Map.CreateMapRequest GetRequest(ELBELIA.Alta.Map.MapInfo mi, Func<ELBELIA.Alta.Storage.Map.IMapStorage, IProgressNotifier, Task> f) =>
                Message.BuildCreateMapRequest(mi, progress, f);

            // The uint values are cast to int; all are capped at 999, so no cast overflows.
            // ConfigureAwait(false) means the following steps may not run on the UI thread.
            MapProjectIdentifier projectIdentifier = await Task.Run(() => _mapCreate.CreateRangeRow(Message.NewMapName, Message.NewMapDescription, (int)RangesDeep, (int)PlotsWide, (int)RangeIncrement, (int)PlotIncrement, (int)StartingRange, (int)StartingPlot, GetRequest), cts.Token).ConfigureAwait(false);

            // The progress message is hidden before the dialog closes with the created project's
            // identifier.
            await progress.TryHide();

            // Close the window
            await Message.Close(projectIdentifier);
        }
        catch (OperationCanceledException)
        {
            // On cancellation the progress message is hidden and the dialog closes with false,
            // with no error shown.
            await progress.TryHide();

            // Canceled. Close the window
            await Message.Close(false);
        }
        catch (Exception ex)
        {
            // Any other failure is logged, and the dialog is closed before the localized error is
            // shown to the user.
            Logger.LogError(ex, "Failed to create a range row map");

            await progress.TryHide();

            // Close the window
            await Message.Close(false);

            // Let the user know something went wrong in code (use the localized message)
            _ = await UserNotification.ShowError(Properties.Resource.Something_went_wrong_when_creating_the_map, Properties.Resource.Error);
        }
        finally
        {
            // Disposal happens on every path, after the progress message has been hidden in try or
            // catch.
            if (progress is not null)
                await progress.DisposeAsync();
        }
    }
}
