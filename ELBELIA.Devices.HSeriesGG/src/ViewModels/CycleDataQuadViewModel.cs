/*
 * Shows a rolling table of grain gage cycle, sub-cycle and plot results, plus a status line, busy
 * flags and a cycle colour, for a quad view. SupportsConfiguration accepts a harvest configuration
 * whose plot collector is an IHMGrainGage that is either in plot mode or can run more than one
 * sub-cycle. It stores that gage and calls Subscribe, which attaches handlers to both the gage and
 * the plot data persistence notifier. The gage's start and complete events drive the status
 * fields, while the notifier's saved events build CycleInfo rows in CycleDataSource, which
 * DynamicData binds through the dispatcher into the read-only CycleData. Right-side (observer 2)
 * results are merged into an existing row when one is found, the list is trimmed from its oldest
 * end, and Dispose detaches the handlers and releases the binding and the source list.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DynamicData;
using ELBELIA.Alta;
using ELBELIA.Alta.Logging;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Properties;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Concurrency;
using System.Threading.Tasks;
using Resource = ELBELIA.Alta.Properties.Resource;

namespace ELBELIA.Devices.HSeriesGG.ViewModels;

[Injectable(InjectAs.Transient)]
public partial class CycleDataQuadViewModel : ViewModelBase, IQuadView
{
    #region Private Fields

    [ObservableProperty] private string _cycleColor;
    [ObservableProperty] private bool _isVisible = true;
    private IPlotDataPersistenceNotifier _dataNotifier;
    private IHMGrainGage _grainGage;
    private IMapStorageAccess _mapStorage;
    [ObservableProperty] private int _order;
    [ObservableProperty] private string _plotId;
    [ObservableProperty] private string _plotMoisture;
    /// <summary>
    /// Incremented only in OnPlotStarted and stamped onto every row, so all rows saved during one
    /// plot share the same number; nothing in this class resets it.
    /// </summary>
    private int _plotNumber;
    [ObservableProperty] private string _plotTestWeight;
    [ObservableProperty] private string _plotWeight;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsIdle))] private bool _showCycleBusy;
    [ObservableProperty] private bool _showCycleIcon;
    [ObservableProperty] private bool _showPlotColumn;
    [ObservableProperty] private bool _showStatus;
    [ObservableProperty] private string _status;
    /// <summary>
    /// Every row change goes through this writable list; the UI only ever sees the bound copy in
    /// _cycleData.
    /// </summary>
    protected readonly SourceList<CycleInfo> CycleDataSource;

    /// <summary>
    /// Filled by Bind in the constructor, with changes delivered through ObserveOnUI and the
    /// dispatcher, so it is a separate collection from CycleDataSource.
    /// </summary>
    private readonly ReadOnlyObservableCollection<CycleInfo> _cycleData;
    private readonly IDisposable _bindingSubscription;

    #endregion

    #region Constructor

    public CycleDataQuadViewModel(IMapStorageAccess mapStorageAccess,
                                  IPlotDataPersistenceNotifier plotDataPersistenceNotifier,
                                  IAsyncDispatcher dispatcher,
                                  ILoggerFactory loggerFactory)
        : base(loggerFactory)
    {
        _mapStorage = mapStorageAccess ?? throw new ArgumentNullException(nameof(mapStorageAccess));
        _dataNotifier = plotDataPersistenceNotifier ?? throw new ArgumentNullException(nameof(plotDataPersistenceNotifier));

        // Must exist before Connect is called below, because the binding observes this list.
        CycleDataSource = new SourceList<CycleInfo>();

        // Setup the binder to observe updates from the database
        _bindingSubscription = CycleDataSource.Connect()
                                              .ObserveOnUI(dispatcher)
                                              .Bind(out _cycleData)
                                              .Subscribe();
    }

    #endregion

    #region IQuadView Interface

    /// <inheritdoc />
    public IReadOnlyList<CycleInfo> CycleData => _cycleData;

    /// <summary>
    /// Has no backing field of its own: it is the inverse of ShowCycleBusy, and the
    /// NotifyPropertyChangedFor on that field raises the change notification for this property as
    /// well.
    /// </summary>
    public bool IsIdle
    {
        get => !ShowCycleBusy;
        set
        {
            ShowCycleBusy = !value;
        }
    }

    /// <summary>
    /// Falls back to 1 when no gage is set or the gage is not an ISubCycleDevice, so each row is
    /// told there is a single sub-cycle.
    /// </summary>
    public int MaxSubCycleCount => (_grainGage as ISubCycleDevice)?.MaxSubCycleCount ?? 1;

    public static string QuadViewName => "cycledata";

    public bool IsSingleInstance => true;

    public string Name => QuadViewName;

    public object Icon => AppIcon.GridView;

    /// <inheritdoc />
    public string DisplayName => Resource.CycleData;

    /// <inheritdoc />
    public Task<IView> CreateView(IViewFactory viewFactory, IViewModelLocator locator, ILoggerFactory loggerFactory)
    {
        IView quadView = viewFactory.CreateView<Views.CycleDataQuadView>();

        // The view model binds itself to the new view, and the task is already completed because
        // nothing here runs asynchronously.
        quadView.BindViewModel(this);

        return Task.FromResult(quadView);
    }

    /// <inheritdoc />
    public bool SupportsConfiguration(HarvestConfiguration harvestConfiguration)
    {
        // For example, a gage in plot mode is accepted, and a gage in another mode with
        // MaxSubCycleCount 3 is also accepted. The same gage with a count of 1, or one that is not
        // an ISubCycleDevice, is rejected, as is any collector that is not an IHMGrainGage.
        // Rejection returns before touching the current subscription.
        if (harvestConfiguration.PlotCollector is not IHMGrainGage grainGage ||
            (grainGage.CollectionMode != CollectionMode.Plot &&
             grainGage is not ISubCycleDevice { MaxSubCycleCount: > 1 }))
        {
            return false;
        }

        // Detaches the handlers from the previous gage before the field is overwritten, because
        // after the assignment nothing in this class refers to the old gage any more.
        if (_grainGage is not null)
        {
            Unsubscribe(_grainGage);
        }

        _grainGage = grainGage;
        Subscribe(grainGage);

        return true;
    }

    #endregion

    #region CycleDataQuadViewModel Methods

    /// <summary>
    /// Base cleanup runs first; when called from a finalizer (disposing false) the managed
    /// subscriptions are left alone.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);

        if (!disposing)
        {
            return;
        }

        // Unsubscribe tolerates a null gage, so disposing before any configuration was accepted
        // still detaches the notifier handlers.
        Unsubscribe(_grainGage);

        _bindingSubscription?.Dispose();
        CycleDataSource?.Dispose();
    }

    protected void Subscribe(IHMGrainGage gg)
    {
        // When called from SupportsConfiguration, _grainGage already holds gg at this point. This
        // call therefore removes any handlers already on the new gage and on the notifier, and
        // because removing an absent delegate does nothing, calling Subscribe again does not
        // attach the handlers twice.
        Unsubscribe(_grainGage);

        _dataNotifier.SubCycleDataSaved += OnSubCycleDataSaved;
        _dataNotifier.CycleDataSaved += OnCycleDataSaved;
        _dataNotifier.PlotDataSaved += OnPlotDataSaved;

        if (gg is ISubCycleDevice subCycleDevice)
        {
            subCycleDevice.SubCycleStarted += OnSubCycleStarted;
        }
        gg.PlotStarted += OnPlotStarted;
        gg.CycleStarted += OnCycleStarted;
        gg.CycleCompleted += OnCycleCompleted;
        gg.CollectionEnabledChanged += WhenCollectionEnabledChanged;

        // Resets the display to an idle state with no plot column and no cycle icon for the newly
        // attached gage.
        ShowPlotColumn = false;
        Status = Resource.CycleDataQuadViewModel_Subscribe_Idle;
        ShowStatus = true;
        ShowCycleBusy = false;
        ShowCycleIcon = false;
    }

    /// <summary>
    /// Returns the minimum-weight flag, preferring the moisture reading's flag, then the weight
    /// reading's, and finally true when neither is present. A missing cycleData or a missing
    /// reading yields an empty display string, while any reading that is present needs _grainGage
    /// to be set so that its data source can be used for unit conversion.
    /// </summary>
    private bool GetDisplayValues(CycleData cycleData, out string weightDisplay, out string moistureDisplay, out string testWeightDisplay)
    {
        // If the moisture value is min weight than use that, otherwise try to fallback to the using the weight value
        bool minimumWeightSatisfied = cycleData?.Moisture?.MinimumWeightSatisfied ?? cycleData?.Weight?.MinimumWeightSatisfied ?? true;

        // Get the string value of the data and convert it to the display value
        weightDisplay = cycleData?.Weight != null
            ? DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(_grainGage.WeightDataSource, 
                                                                              cycleData.Weight.GrainGageValue)
            : string.Empty;
        moistureDisplay = cycleData?.Moisture != null
            ? DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(_grainGage.MoistureDataSource,
                                                                              cycleData.Moisture.GrainGageValue)
            : string.Empty;
        testWeightDisplay = cycleData?.TestWeight != null
            ? DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(_grainGage.TestWeightDataSource,
                                                                              cycleData.TestWeight.GrainGageValue)
            : string.Empty;

        return minimumWeightSatisfied;
    }

    /// <summary>
    /// For example, enabling collection in plot mode shows the awaiting-trip text, and disabling
    /// collection in any mode shows idle. Enabling collection in any other mode leaves Status as it
    /// was.
    /// </summary>
    private void WhenCollectionEnabledChanged(object sender, CollectionEnabledChangedArgs e)
    {
        Status = _grainGage switch
        {
            {CollectionEnabled: true, CollectionMode: CollectionMode.Plot} => Resource.CycleDataQuadViewModel_OnCollectionModeChange_Awaiting_Trip,
            {CollectionEnabled: false}                                     => Resource.CycleDataQuadViewModel_Subscribe_Idle,

            _ => Status // No change
        };
    }

    private void OnCycleCompleted(object sender, CollectionEventArgs e)
    {
        ShowCycleIcon = true;
        // With two or more observers, observer 1 picks the left text and any other observer picks
        // the right text; with a single observer the plain text is used. CompletedCycles fills the
        // {0} placeholder.
        Status = string.Format(_grainGage.TotalObservers >= 2
                                   ? e.Observer == 1
                                         ? Resource.CycleDataQuadViewModel_OnCycleCompleted_Left_Cycle__0__completed
                                         : Resource.CycleDataQuadViewModel_OnCycleCompleted_Right_Cycle__0__completed
                                   : Resource.CycleDataQuadViewModel_OnCycleCompleted_Cycle__0__completed,
                               e.CompletedCycles);
    }

    private void OnCycleDataSaved(object sender, CycleDataSavedEventArgs e)
    {
        bool minimumWeightSatisfied = GetDisplayValues(e.CycleData, out string weight, out string moisture, out string testWeight);

        // The row is built before the merge decision, so its formatted values can either become a
        // new row or be copied into the second-side columns of an existing one.
        var newCycleData = new CycleInfo(e.PlotPosition.ToDisplay(_mapStorage),
                                         e.CycleData.CycleNumber.ToString(),
                                         weight,
                                         moisture,
                                         testWeight,
                                         e.CycleData.IsFlush,
                                         minimumWeightSatisfied,
                                         ShowPlotColumn,
                                         _plotNumber,
                                         CycleInfo.CycleType.Cycle,
                                         MaxSubCycleCount,
                                         e.Observer,
                                         _grainGage.TotalObservers);
        
        // A right-side (observer 2) cycle result does not get a row of its own. It fills the
        // second-side columns of the newest cycle row, which assumes the left side has already
        // saved this cycle. If there is no cycle row yet, it is added as a row of its own.
        if (e.Observer == 2 && CycleDataSource.Items.LastOrDefault(p => p.Type == CycleInfo.CycleType.Cycle) is { } subCycle)
        {
            // This reads the source list directly, so a row added just before is already visible.
            subCycle.Weight2 = newCycleData.Weight;
            subCycle.Moisture2 = newCycleData.Moisture;
            subCycle.TestWeight2 = newCycleData.TestWeight;

            return;
        }
        
        // Left-side results, and right-side results with no cycle row to join, land here as a new
        // row at the end.
        CycleDataSource.Add(newCycleData);

        //clean up old ones
        if (CycleDataSource.Count > 500)
        {
            CycleDataSource.RemoveAt(0);
        }
    }

    private void OnCycleStarted(object sender, CollectionEventArgs e)
    {
        // The numbered started text is only set for a PlotCollector; for other gages Status keeps
        // its previous value, but the busy flag below is still raised.
        if (_grainGage is PlotCollector plotCollector)
        {
            Status = string.Format(_grainGage.TotalObservers >= 2
                                       ? e.Observer == 1
                                             ? Resource.CycleDataQuadViewModel_OnCycleStarted_Left_Cycle__0__Started
                                             : Resource.CycleDataQuadViewModel_OnCycleStarted_Right_Cycle__0__Started
                                       : Resource.CycleDataQuadViewModel_OnCycleStarted_Cycle__0__Started,
                                   plotCollector.CurrentCycle);
        }

        ShowCycleBusy = true;
        // A flush start overrides the numbered text set above. With two observers, left flushes
        // show red and right flushes green; a single-observer flush shows green, and any non-flush
        // cycle shows amber.
        if (e.FlushCycle)
        {
            if (_grainGage.TotalObservers >= 2)
            {
                if (e.Observer == 1)
                {
                    CycleColor = ColorConstants.MaterialRed;
                    Status = Resource.CycleDataQuadViewModel_OnCycleStarted_Left_Flush_Started;
                }
                else
                {
                    CycleColor = ColorConstants.MaterialGreen;
                    Status = Resource.CycleDataQuadViewModel_OnCycleStarted_Right_Flush_started;
                }
            }
            else
            {
                CycleColor = ColorConstants.MaterialGreen;
                Status = Resource.CycleDataQuadViewModel_OnCycleStarted_Flush_started;
            }
        }
        else
        {
            CycleColor = ColorConstants.MaterialAmber;
        }
    }

    private void OnPlotDataSaved(object sender, PlotDataSavedEventArgs e)
    {
        // Hides the status line once a plot result arrives; OnPlotStarted and Subscribe turn it
        // back on.
        ShowStatus = false;
        PlotId = e.PlotPosition.ToDisplay(_mapStorage);

        // When PlotData is null, only PlotId changes and no row is added.
        if (e.PlotData is not null)
        {
            // Missing plot measurements show the N/A resource text, whereas cycle rows leave
            // missing measurements as empty strings.
            PlotWeight = e.PlotData.Weight is not null
                             ? DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(_grainGage.WeightDataSource,
                                                                                               e.PlotData.Weight.GrainGageValue)
                             : Resource.DiagnosticPropertyViewModel_NotifyDisconnected_N_A;
            PlotMoisture = e.PlotData.Moisture is not null
                               ? DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(_grainGage.MoistureDataSource,
                                                                                                 e.PlotData.Moisture.GrainGageValue)
                               : Resource.DiagnosticPropertyViewModel_NotifyDisconnected_N_A;
            PlotTestWeight = e.PlotData.TestWeight is not null
                                 ? DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(_grainGage.TestWeightDataSource,
                                                                                                   e.PlotData.TestWeight.GrainGageValue)
                                 : Resource.DiagnosticPropertyViewModel_NotifyDisconnected_N_A;

            // Plot rows use the plot position as their cycle label, are never marked as flush, and
            // always report the minimum weight as satisfied.
            var newPlotData = new CycleInfo(e.PlotPosition.ToDisplay(_mapStorage),
                                            e.PlotPosition.ToDisplay(_mapStorage),
                                            PlotWeight,
                                            PlotMoisture,
                                            PlotTestWeight,
                                            false,
                                            true,
                                            ShowPlotColumn,
                                            _plotNumber,
                                            CycleInfo.CycleType.Plot,
                                            MaxSubCycleCount,
                                            e.Observer,
                                            _grainGage.TotalObservers);

            // The right-side plot result goes into the newest plot row, if one exists, rather than a new row. Only
            // the plot-row branch copies DisplayCycleNumber2, because plot rows use the plot
            // position as their cycle label.
            if (e.Observer == 2 && CycleDataSource.Items.LastOrDefault(info => info.Type == CycleInfo.CycleType.Plot) is { } subCycle)
            {
                subCycle.DisplayCycleNumber2 = newPlotData.DisplayCycleNumber;
                subCycle.Weight2 = newPlotData.Weight;
                subCycle.Moisture2 = newPlotData.Moisture;
                subCycle.TestWeight2 = newPlotData.TestWeight;
            }
            else
            {
                CycleDataSource.Add(newPlotData);

                //clean up old ones
                if (CycleData.Count > 500)
                {
                    CycleDataSource.RemoveAt(0);
                }
            }
        }
    }

    private void OnPlotStarted(object sender, CollectionEventArgs e)
    {
        // Incremented before any rows for this plot are saved, so those rows carry the new number.
        _plotNumber++;

        ShowStatus = true;
        Status = Resource.CycleDataQuadViewModel_OnPlotStarted_Plot_Started;
        ShowCycleIcon = true;

        // Flush plots are shown in green and all others in amber, matching the single-observer
        // colours used in OnCycleStarted.
        CycleColor = e.FlushCycle ? ColorConstants.MaterialGreen : ColorConstants.MaterialAmber;
    }

    private void OnSubCycleDataSaved(object sender, SubCycleDataSavedEventArgs e)
    {
        // The handler returns early only when the device reports exactly one sub-cycle. For a gage
        // that is not an ISubCycleDevice, the comparison is null == 1, which is false, so
        // processing continues and MaxSubCycleCount falls back to 1.
        if ((_grainGage as ISubCycleDevice)?.MaxSubCycleCount == 1)
        {
            return; // Only interested on subcycle data saved events when subcycling is being performed
        }

        bool minimumWeightSatisfied = GetDisplayValues(e.Data, out var weight, out var moisture, out var testWeight);
        // The label joins the two numbers, so cycle 3, sub-cycle 2 becomes "3.2"; this text is
        // also the key used below to pair left and right results.
        var cycleData = new CycleInfo(e.PlotPosition.ToDisplay(_mapStorage),
                                      $"{e.CycleNumber}.{e.SubCycleNumber}",
                                      weight,
                                      moisture,
                                      testWeight,
                                      e.Flush,
                                      minimumWeightSatisfied,
                                      ShowPlotColumn,
                                      _plotNumber,
                                      CycleInfo.CycleType.SubCycle,
                                      MaxSubCycleCount,
                                      e.Observer,
                                      _grainGage.TotalObservers);

        try
        {
            if (e.Observer == 2)
            {
                // Looks in the bound CycleData for the newest sub-cycle row with the same label,
                // for example "3.2", so the right-side values can join the left-side row of that
                // sub-cycle.
                var subCycle = CycleData.LastOrDefault(p => p.Type == CycleInfo.CycleType.SubCycle && p.DisplayCycleNumber == cycleData.DisplayCycleNumber);
                if (subCycle is null)
                {
                    // When no left row exists yet for this label, the right-side values are moved
                    // into the second-side columns, the left columns are cleared, and the row is
                    // marked as observer 1 before being inserted just after the newest sub-cycle
                    // row. If there is no sub-cycle row at all, Last throws
                    // InvalidOperationException and the catch below handles it.
                    var index = CycleData.IndexOf(CycleData.Last(p => p.Type == CycleInfo.CycleType.SubCycle));
                    cycleData.Weight2 = cycleData.Weight;
                    cycleData.Moisture2 = cycleData.Moisture;
                    cycleData.TestWeight2 = cycleData.TestWeight;
                    cycleData.Weight = null;
                    cycleData.Moisture = null;
                    cycleData.TestWeight = null;
                    cycleData.Observer = 1;
                    CycleDataSource.Insert(index + 1, cycleData);
                }
                else
                {
                    subCycle.Weight2 = cycleData.Weight;
                    subCycle.Moisture2 = cycleData.Moisture;
                    subCycle.TestWeight2 = cycleData.TestWeight;
                }
            }
            else
            {
                // Left-side sub-cycle results are appended and trimmed to 500 rows, in the same
                // way as plot rows.
                CycleDataSource.Add(cycleData);
                
                if (CycleData.Count > 500)
                {
                    CycleDataSource.RemoveAt(0);
                }
            }
        }
        catch (Exception exp)
        {
            // Any exception raised while locating or inserting a row is reported as an error toast
            // using its message, and the row is not added.
            ToastNotificationPost.SendError(exp.Message, "Failed to update cycle data screen");
        }
    }

    private void OnSubCycleStarted(object sender, SubCycleEventArgs e)
    {
        // The sub-cycle progress text, for example sub-cycle 2 of 3, is shown only when more than
        // one sub-cycle is configured; the busy flag is raised in either case.
        if (_grainGage is ISubCycleDevice subCycleDevice && subCycleDevice.MaxSubCycleCount != 1)
        {
            Status = string.Format(ELBELIA.Devices.Properties.Resource.CycleDataQuadViewModel_OnSubCycleStarted_Sub_Cycle__0___1_,
                                   subCycleDevice.CurrentSubCycle,
                                   subCycleDevice.MaxSubCycleCount);
        }

        ShowCycleBusy = true;
    }

    private void Unsubscribe(IHMGrainGage gg)
    {
        // The notifier handlers are removed even when gg is null, which lets Dispose and Subscribe
        // call this method before any gage has been set.
        if (_dataNotifier is not null)
        {
            _dataNotifier.SubCycleDataSaved -= OnSubCycleDataSaved;
            _dataNotifier.CycleDataSaved -= OnCycleDataSaved;
            _dataNotifier.PlotDataSaved -= OnPlotDataSaved;
        }

        if (gg is null)
        {
            return;
        }

        if (gg is ISubCycleDevice subCycleDevice)
        {
            subCycleDevice.SubCycleStarted -= OnSubCycleStarted;
        }
        gg.PlotStarted -= OnPlotStarted;
        gg.CycleStarted -= OnCycleStarted;
        gg.CycleCompleted -= OnCycleCompleted;
        gg.CollectionEnabledChanged -= WhenCollectionEnabledChanged;
    }

    #endregion
}
