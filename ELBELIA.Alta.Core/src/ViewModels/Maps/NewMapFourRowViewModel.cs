using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Properties;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Storage.System;
using ELBELIA.Alta.ViewModels.Maps;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Mvvm.ViewModel.Validation;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;
using RangeAttribute = DorneBex.Mvvm.ViewModel.Validation.RangeAttribute;

namespace ELBELIA.Alta.ViewModels.Maps;

[Injectable(InjectAs.Transient)]
public partial class NewMapFourRowViewModel : ScreenViewModel<NewMapFourRowMessage>
{
    /// <summary>
    /// The minimum number of ranges deep that the user can input. <see cref="RangesDeep" />.
    /// </summary>
    public const uint RangesDeepMinimum = 1;

    /// <summary>
    /// The maximum number of ranges deep that the user can input. <see cref="RangesDeep" />.
    /// </summary>
    public const uint RangesDeepMaximum = 999;

    /// <summary>
    /// The default number of ranges deep. <see cref="RangesDeep" />.
    /// </summary>
    public const uint RangesDeepDefault = 10;

    /// <summary>
    /// The minimum number of wide that the user can input. <see cref="PlotsWide" />.
    /// </summary>
    public const uint PlotsWideMinimum = 1;

    /// <summary>
    /// The maximum number of wide that the user can input. <see cref="PlotsWide" />.
    /// </summary>
    public const uint PlotsWideMaximum = 999;

    /// <summary>
    /// The default number of wide. <see cref="PlotsWide" />.
    /// </summary>
    public const uint PlotsWideDefault = 10;

    /// <summary>
    /// The minimum number of range increment that the user can input. <see cref="RangeIncrement" />.
    /// </summary>
    public const uint RangeIncrementMinimum = 1;

    /// <summary>
    /// The maximum number of range increment that the user can input. <see cref="RangeIncrement" />.
    /// </summary>
    public const uint RangeIncrementMaximum = 999;

    /// <summary>
    /// The default number of range increment. <see cref="RangeIncrement" />.
    /// </summary>
    public const uint RangeIncrementDefault = 1;

    /// <summary>
    /// The minimum number of plot increment that the user can input. <see cref="PlotIncrement" />.
    /// </summary>
    public const uint PlotIncrementMinimum = 1;

    /// <summary>
    /// The maximum number of plot increment that the user can input. <see cref="PlotIncrement" />.
    /// </summary>
    public const uint PlotIncrementMaximum = 999;

    /// <summary>
    /// The default number of plot increment. <see cref="PlotIncrement" />.
    /// </summary>
    public const uint PlotIncrementDefault = 1;

    /// <summary>
    /// The minimum number of starting range that the user can input. <see cref="StartingRange" />.
    /// </summary>
    public const uint StartingRangeMinimum = 0;

    /// <summary>
    /// The maximum number of starting range that the user can input. <see cref="StartingRange" />.
    /// </summary>
    public const uint StartingRangeMaximum = 999;

    /// <summary>
    /// The default number of starting range. <see cref="StartingRange" />.
    /// </summary>
    public const uint StartingRangeDefault = 1;

    /// <summary>
    /// The minimum number of starting plot that the user can input. <see cref="StartingPlot" />.
    /// </summary>
    public const uint StartingPlotMinimum = 0;

    /// <summary>
    /// The maximum number of starting plot that the user can input. <see cref="StartingPlot" />.
    /// </summary>
    public const uint StartingPlotMaximum = 999;

    /// <summary>
    /// The default number of starting plot. <see cref="StartingPlot" />.
    /// </summary>
    public const uint StartingPlotDefault = 1;

    /// <summary>
    /// Builds the map project; called on a background thread from Ok.
    /// </summary>
    private readonly MapCreate _mapCreate;

    /// <summary>
    /// The number of ranges deep for the Four Row map.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OkCommand))]
    [NotifyDataErrorInfo]
    [Range(
        RangesDeepMinimum,
        RangesDeepMaximum,
        ErrorMessageResourceType = typeof(Resource),
        ErrorMessageResourceName = nameof(Resource.Validation_0_Must_Be_Between_1_2),
        ErrorArgumentsResourceType = typeof(Resource),
        ErrorArguments = [nameof(RangesDeep), RangesDeepMinimum, RangesDeepMaximum])]
    private uint _rangesDeep;

    /// <summary>
    /// The number of plots wide FOR THE ENTIRE MAP. Even though the user is entering the "wide" of the row,
    /// we are going to double this value for the entire map, since the user can/will always mention half a row now.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OkCommand))]
    [NotifyDataErrorInfo]
    [Range(
        PlotsWideMinimum,
        PlotsWideMaximum,
        ErrorMessageResourceType = typeof(Resource),
        ErrorMessageResourceName = nameof(Resource.Validation_0_Must_Be_Between_1_2),
        ErrorArgumentsResourceType = typeof(Resource),
        ErrorArguments = [nameof(PlotsWide), PlotsWideMinimum, PlotsWideMaximum])]
    private uint _plotsWide;

    /// <summary>
    /// The amount to incremement the range starting at the <see cref="StartingRange"/>.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OkCommand))]
    [NotifyDataErrorInfo]
    [Range(
        RangeIncrementMinimum,
        RangeIncrementMaximum,
        ErrorMessageResourceType = typeof(Resource),
        ErrorMessageResourceName = nameof(Resource.Validation_0_Must_Be_Between_1_2),
        ErrorArgumentsResourceType = typeof(Resource),
        ErrorArguments = [nameof(RangeIncrement), RangeIncrementMinimum, RangeIncrementMaximum])]
    private uint _rangeIncrement;

    /// <summary>
    /// The amount to incremement the plots starting at the <see cref="StartingPlot"/>.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OkCommand))]
    [NotifyDataErrorInfo]
    [Range(
        PlotIncrementMinimum,
        PlotIncrementMaximum,
        ErrorMessageResourceType = typeof(Resource),
        ErrorMessageResourceName = nameof(Resource.Validation_0_Must_Be_Between_1_2),
        ErrorArgumentsResourceType = typeof(Resource),
        ErrorArguments = [nameof(PlotIncrement), PlotIncrementMinimum, PlotIncrementMaximum])]
    private uint _plotIncrement;

    /// <summary>
    /// The starting range of number for the map.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OkCommand))]
    [NotifyDataErrorInfo]
    [Range(
        StartingRangeMinimum,
        StartingRangeMaximum,
        ErrorMessageResourceType = typeof(Resource),
        ErrorMessageResourceName = nameof(Resource.Validation_0_Must_Be_Between_1_2),
        ErrorArgumentsResourceType = typeof(Resource),
        ErrorArguments = [nameof(StartingRange), StartingRangeMinimum, StartingRangeMaximum])]
    private uint _startingRange;

    /// <summary>
    /// The starting plot of number for the map.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OkCommand))]
    [NotifyDataErrorInfo]
    [Range(
        StartingPlotMinimum,
        StartingPlotMaximum,
        ErrorMessageResourceType = typeof(Resource),
        ErrorMessageResourceName = nameof(Resource.Validation_0_Must_Be_Between_1_2),
        ErrorArgumentsResourceType = typeof(Resource),
        ErrorArguments = [nameof(StartingPlot), StartingPlotMinimum, StartingPlotMaximum])]
    private uint _startingPlot;

    /// <summary>
    /// All six inputs start at their defaults: 10 ranges deep, 10 plots wide, increments of 1,
    /// starting range and plot of 1.
    /// </summary>
    public NewMapFourRowViewModel(
        MapCreate mapCreate,
        ILogger<NewMapFourRowViewModel> logger) : base(logger)
    {
        // The map builder is required; a null is rejected here, not on confirm.
        _mapCreate = mapCreate ?? throw new ArgumentNullException(nameof(mapCreate));

        // Fields are set directly, so no change notification or validation runs while
        // constructing; OnAppeared validates them all explicitly.
        _rangesDeep = RangesDeepDefault;
        _plotsWide = PlotsWideDefault;
        _rangeIncrement = RangeIncrementDefault;
        _plotIncrement = PlotIncrementDefault;
        _startingRange = StartingRangeDefault;
        _startingPlot = StartingPlotDefault;
    }

    /// <summary>
    /// Wires this screen's header and confirm command into the hosting message each time the screen
    /// appears.
    /// </summary>
    public override async Task OnAppeared(NewMapFourRowMessage message)
    {
        await base.OnAppeared(message);

        // For example "New Map - North Field" when NewMapName is "North Field".
        Message.Header = $"{Resource.NewMapViewModel_ResetNewMap_New_Map} - {Message.NewMapName}";
        Message.OkCommand = OkCommand;

        // Normally this is automatically called by the NotifyCanExecuteChangedFor/NotifyDataErrorInfo attributes.
        // But the whole point of this screen is creating a screen from scratch, which means some inputs will be hooked and some not.
        ValidateAllProperties();
    }

    /// <summary>
    /// True when no property currently has a validation error.
    /// </summary>
    private bool CanSelectOk()
    {
        return !HasErrors;
    }

    /// <summary>
    /// OkCommand is enabled only while HasErrors is false; every input property re-raises
    /// CanExecuteChanged, so any out-of-range field disables it.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSelectOk))]
    private async Task Ok()
    {
        CancellationTokenSource? cancellationTokenSource = new();

        try
        {
            // ConfigureAwait(false) means everything after this await may run on a thread-pool
            // thread, including the property reads passed to CreateFourRow and the Close calls.
            var progress = await ProgressMessage
                .ShowAsync(Resource.Creating_map_project, cancellationTokenSource: cancellationTokenSource)
                .ConfigureAwait(false);

            try
            {
                // The build runs off the UI thread with the progress dialog's token, so a cancel
                // from the dialog surfaces below as OperationCanceledException and closes the
                // screen with false, not an error.
                var mapProjectIdentifier = await Task.Run(
                    () => _mapCreate.CreateFourRow(
                        Message.NewMapName,
                        Message.NewMapDescription,
                        (int)RangesDeep,
                        (int)(PlotsWide * 2), // NOTE: since the user can enter fractions, we need to multiply by two, so the entire math between all of this works out.
                        (int)RangeIncrement,
                        (int)PlotIncrement,
                        (int)StartingRange,
                        (int)StartingPlot,
                        (mi, f) => Message.BuildCreateMapRequest(mi, progress, f)),
                    cancellationTokenSource.Token)
                    .ConfigureAwait(false);

                // The progress display is hidden before the screen closes with the new project
                // identifier, so it is not left over the next screen.
                await progress.TryHide();

                // Success closes with an array holding the single created identifier; both failure
                // paths close with false instead.
                await Message.Close([mapProjectIdentifier]);
            }
            catch (OperationCanceledException)
            {
                await progress.TryHide();

                await Message.Close(false);
            }
            catch (Exception exception)
            {
                // Any failure other than cancellation is logged, the screen is closed, and only
                // then is the user told, so the error shows without this screen behind it.
                Logger.LogError(exception, "Failed to create a four row map");

                await progress.TryHide();

                await Message.Close(false);

                await UserNotification.ShowError(Resource.Something_went_wrong_when_creating_the_map, Resource.Error);
            }
            finally
            {
                // Disposal runs on every path, after TryHide in success, cancel and failure alike.
                if (progress is not null)
                {
                    await progress.DisposeAsync();
                }
            }
        }
        finally
        {
            // Disposed only after the inner block has finished, so the token is never disposed
            // while the build can still observe it.
            cancellationTokenSource?.Dispose();
            cancellationTokenSource = null;
        }
    }
}
