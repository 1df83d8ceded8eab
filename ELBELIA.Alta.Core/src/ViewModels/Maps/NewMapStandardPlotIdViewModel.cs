using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Services;
using ELBELIA.Alta.Storage.Map;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Mvvm.ViewModel.Validation;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.ViewModels.Maps;

/// <summary>
/// View Model to manage creating new maps with a standard plot id.
/// </summary>
[Injectable(InjectAs.Transient)]
public partial class NewMapStandardPlotIdViewModel : ScreenViewModel<NewMapStandardPlotIdMessage>
{
    public const uint RangesDeepMinimum = 1;
    public const uint RangesDeepMaximum = 999;
    public const uint RangesDeepDefault = 10;

    public const uint PlotsWideMinimum = 1;
    public const uint PlotsWideMaximum = 999;
    public const uint PlotsWideDefault = 10;

    public const uint StartingPlotIdMinimum = 1;
    public const uint StartingPlotIdMaximum = 99999;
    public const uint StartingPlotIdDefault = 101;

    public const uint PlotsPerReplicationMinimum = 1;
    public const uint PlotsPerReplicationHardMaximum = 998001;
    public const uint PlotsPerReplicationDefault = 10;

    public const uint ReplicationIncrementMinimum = 1;
    public const uint ReplicationIncrementMaximum = 1000;
    public const uint ReplicationIncrementDefault = 100;

    public const uint PlotIncrementMinimum = 1;
    public const uint PlotIncrementMaximum = 999;
    public const uint PlotIncrementDefault = 1;

    private readonly MapCreate _mapCreate;

    [ObservableProperty]
    private PatternDirection _direction;

    [ObservableProperty]
    private LayoutPattern _pattern;

    /// <summary>
    /// Gets or sets the plot increment
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OkCommand))]
    [NotifyDataErrorInfo]
    [Range(PlotIncrementMinimum, PlotIncrementMaximum, ErrorMessageResourceType = typeof(Properties.Resource), ErrorMessageResourceName = nameof(Properties.Resource.Validation_0_Must_Be_Between_1_2), ErrorArgumentsResourceType = typeof(Properties.Resource), ErrorArguments = [nameof(PlotIncrement), PlotIncrementMinimum, PlotIncrementMaximum])]
    private uint _plotIncrement;

    /// <summary>
    /// Gets or sets the plots per replication.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OkCommand))]
    [NotifyDataErrorInfo]
    [GreaterThanOrEqualTo(nameof(PlotsPerReplicationMinimum), ErrorMethodName = nameof(GetPlotsPerReplicationComparisonError))]
    [LessThanOrEqualTo(nameof(PlotsPerReplicationSoftMaximum), ErrorMethodName = nameof(GetPlotsPerReplicationComparisonError))]
    private uint _plotsPerReplication;

    /// <summary>
    /// Gets or sets the plots wide.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PlotsPerReplicationSoftMaximum))]
    [NotifyPropertyChangedFor(nameof(PlotsPerReplication))]
    [NotifyCanExecuteChangedFor(nameof(OkCommand))]
    [NotifyDataErrorInfo]
    [Range(PlotsWideMinimum, PlotsWideMaximum, ErrorMessageResourceType = typeof(Properties.Resource), ErrorMessageResourceName = nameof(Properties.Resource.Validation_0_Must_Be_Between_1_2), ErrorArgumentsResourceType = typeof(Properties.Resource), ErrorArguments = [nameof(PlotsWide), PlotsWideMinimum, PlotsWideMaximum])]
    private uint _plotsWide;

    /// <summary>
    /// Gets or sets the ranges deep.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PlotsPerReplicationSoftMaximum))]
    [NotifyPropertyChangedFor(nameof(PlotsPerReplication))]
    [NotifyCanExecuteChangedFor(nameof(OkCommand))]
    [NotifyDataErrorInfo]
    [Range(RangesDeepMinimum, RangesDeepMaximum, ErrorMessageResourceType = typeof(Properties.Resource), ErrorMessageResourceName = nameof(Properties.Resource.Validation_0_Must_Be_Between_1_2), ErrorArgumentsResourceType = typeof(Properties.Resource), ErrorArguments = [nameof(RangesDeep), RangesDeepMinimum, RangesDeepMaximum])]
    private uint _rangesDeep;

    /// <summary>
    /// Gets or sets the replication increment.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OkCommand))]
    [NotifyDataErrorInfo]
    [Range(ReplicationIncrementMinimum, ReplicationIncrementMaximum, ErrorMessageResourceType = typeof(Properties.Resource), ErrorMessageResourceName = nameof(Properties.Resource.Validation_0_Must_Be_Between_1_2), ErrorArgumentsResourceType = typeof(Properties.Resource), ErrorArguments = [nameof(ReplicationIncrement), ReplicationIncrementMinimum, ReplicationIncrementMaximum])]
    private uint _replicationIncrement;

    /// <summary>
    /// Gets or sets the starting plot id.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OkCommand))]
    [NotifyDataErrorInfo]
    [Range(StartingPlotIdMinimum, StartingPlotIdMaximum, ErrorMessageResourceType = typeof(Properties.Resource), ErrorMessageResourceName = nameof(Properties.Resource.Validation_0_Must_Be_Between_1_2), ErrorArgumentsResourceType = typeof(Properties.Resource), ErrorArguments = ["StartingPlotID", StartingPlotIdMinimum, StartingPlotIdMaximum])]
    private uint _startingPlotId;

    /// <summary>
    /// Initializes a new instance of the <see cref="NewMapStandardPlotIdViewModel" /> class.
    /// </summary>
    /// <param name="mapCreate">The map create service.</param>
    /// <param name="logger">A logger.</param>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="mapCreate"/> is null.</exception>
    public NewMapStandardPlotIdViewModel(MapCreate mapCreate, ILogger<NewMapStandardPlotIdViewModel> logger) : base(logger)
    {
        // The fields are set directly, so no change notifications or validation run during
        // construction. Validation happens later, in OnAppeared.
        _mapCreate = mapCreate ?? throw new ArgumentNullException(nameof(mapCreate));

        _plotIncrement = PlotIncrementDefault;
        _plotsPerReplication = PlotsPerReplicationDefault;
        _plotsWide = PlotsWideDefault;
        _rangesDeep = RangesDeepDefault;
        _replicationIncrement = ReplicationIncrementDefault;
        _startingPlotId = StartingPlotIdDefault;
    }

    /// <summary>
    /// Gets the plots per replication soft maximum.
    /// </summary>
    public uint PlotsPerReplicationSoftMaximum => Math.Clamp(RangesDeep * PlotsWide, PlotsPerReplicationMinimum, PlotsPerReplicationHardMaximum);

    /// <inheritdoc />
    public override async Task OnAppeared(NewMapStandardPlotIdMessage message)
    {
        await base.OnAppeared(message);

        Message.Header = $"{Properties.Resource.NewMapViewModel_ResetNewMap_New_Map} - {Message.NewMapName}";
        // The OK command is handed to the message so the hosting view can bind its button to it.
        // The command's enabled state still comes from CanSelectOk.
        Message.OkCommand = OkCommand;

        // All properties are validated once the screen appears, so HasErrors reflects the defaults
        // before OK is first offered.
        ValidateAllProperties();
    }

    /// <summary>
    /// Gets the plots per replication comparison error.
    /// </summary>
    /// <param name="a">A.</param>
    /// <returns>The appropriate error message.</returns>
    private string GetPlotsPerReplicationComparisonError(string? a) => string.Format(CultureInfo.CurrentCulture, Properties.Resource.Validation_0_Must_Be_Between_1_2, nameof(PlotsPerReplication), PlotsPerReplicationMinimum, PlotsPerReplicationSoftMaximum);

    /// <summary>
    /// Checks the OK button can execute.
    /// </summary>
    /// <returns>True when valid state, false otherwise.</returns>
    private bool CanSelectOk() => !HasErrors;

    /// <summary>
    /// Handles OK button.
    /// </summary>
    /// <returns>A <see cref="Task"/> to await.</returns>
    [RelayCommand(CanExecute = nameof(CanSelectOk))]
    private async Task Ok()
    {
        using var cts = new CancellationTokenSource();

        // The same token source is given to the progress message and to Task.Run, so cancelling
        // from the progress message lands in the OperationCanceledException branch. The token is
        // only observed by Task.Run itself.
        var progress = await ProgressMessage.ShowAsync(Properties.Resource.Creating_map_project, cancellationTokenSource: cts).ConfigureAwait(false);

        try
        {
            // Map creation runs on a worker thread so the progress message stays responsive. Each
            // validated uint bound fits in an int, so the casts cannot overflow. The progress
            // handle is passed through to the map request builder.
            var mapIdentifier = await Task.Run(() => _mapCreate.CreateStandardPlotId(
                Message.NewMapName,
                Message.NewMapDescription,
                (int)RangesDeep,
                (int)PlotsWide,
                (int)StartingPlotId,
                (int)PlotsPerReplication,
                (int)ReplicationIncrement,
                (int)PlotIncrement,
                Pattern,
                Direction,
                (mi, f) => Message.BuildCreateMapRequest(mi, progress, f)), cts.Token).ConfigureAwait(false);

            // The progress message is hidden before the view closes. The finally block still
            // disposes it on every path.
            await progress.TryHide();

            // Send a message close the new map view model with a created result.
            await Message.Close(mapIdentifier);
        }
        catch (OperationCanceledException)
        {
            await progress.TryHide();

            // Send a message close the new map view model without close the management view model.
            await Message.Close(false);
        }
        catch (Exception e)
        {
            Logger.LogError(e, "Failed to create a standard plot id map");

            await progress.TryHide();

            // Send a message close the new map view model without close the management view model.
            await Message.Close(false);

            // The error is shown only after the view has closed, so it is not displayed over the
            // screen being dismissed.
            await UserNotification.ShowError(Properties.Resource.Something_went_wrong_when_creating_the_map, string.Empty);
        }
        finally
        {
            // Ensure the progress message is closed.
            await progress.DisposeAsync();
        }
    }
}
