using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DorneBex.Core;
using DorneBex.Core.Data.Statistics;
using DorneBex.Core.Units;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Alta.Map
{
    /// <summary>
    /// This provider will compute the average yield and moisture for a map
    /// and listen for weight updates while in harvest. This allows the average yield
    /// to update automatically while harvesting.
    ///</summary>
    public class AverageProvider : IAverageProvider
    {
        private abstract record CalculateRequest;

        private record AddMoistureRequest(TraitDataKey Key) : CalculateRequest;

        private record AddTestWeightRequest(TraitDataKey Key) : CalculateRequest;

        private record AddWeightMoistureRequest(TraitDataKey Key) : CalculateRequest;

        private record RecalculateAllRequest : CalculateRequest;

        private record RecalculateYieldRequest : CalculateRequest;

        private readonly bool _hasMoisture;
        private readonly object _lock = new();
        private readonly VarianceAggregator _moistureAverager = new();
        private readonly DorneBex.Core.DataChannel<CalculateRequest> _requestChannel;
        private readonly IMapStorage? _storage;
        private readonly IMapStorageAccess? _storageAccess;
        private readonly SubMapContext? _subMapContext;
        private readonly VarianceAggregator _testWeightAverager = new();
        private readonly VarianceAggregator _yieldAverager = new();
        private readonly List<PlotKey> _yieldWaitList = new List<PlotKey>();
        private readonly Units _units;
        private double _expectedMoisture;
        private YieldCalculator? _yieldCalculator;

        private AverageProvider(Units units, IMapStorageAccess? storageAccess, YieldSettings settings, bool hasMoisture, RepetitiveId repetitiveId)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            _units = units;
            // The constructor is private; Create reads the Weight and Moisture traits first to
            // decide the repetition and whether the map has moisture.
            _storageAccess = storageAccess ?? throw new ArgumentNullException(nameof(storageAccess));

            // Store some references to shorten lines later.
            _storage = storageAccess!.Storage;
            _subMapContext = storageAccess.MapContext.SubMapContext;

            storageAccess.TraitDataChanged += WhenTraitDataChanges;

            _yieldCalculator = new YieldCalculator(settings.StandardBulkDensity, settings.StandardMoisture,
                    settings.PlotWidth, settings.PlotDepth);

            _expectedMoisture = settings.StandardMoisture;
            _hasMoisture = hasMoisture;
            RepetitiveId = repetitiveId;

            // The channel handler runs the requests in the order they were queued.
            _requestChannel = DataChannel.CreateUnbounded<CalculateRequest>(HandleCalculateRequest);
        }

        /// <summary>
        /// This event is raised after the map moisture average changed.
        /// </summary>
        public event EventHandler? MoistureAverageChanged;

        /// <summary>
        /// This event is raised in a <see cref="RecalculateMoisture"/> call is made.
        /// Usually from maps changed and is mostly just used for making a "busy" indicator.
        /// </summary>
        public event EventHandler? RecalculatingMoistureAverage;

        /// <summary>
        /// This event is raised in a <see cref="RecalculateTestWeight"/> call is made.
        /// Usually from maps changed and is mostly just used for making a "busy" indicator.
        /// </summary>
        public event EventHandler? RecalculatingTestWeightAverage;

        /// <summary>
        /// This event is raised in a <see cref="RecalculateYield"/> call is made.
        /// Usually from maps changed and is mostly just used for making a "busy" indicator.
        /// </summary>
        public event EventHandler? RecalculatingYieldAverage;

        /// <summary>
        /// This event is raised after the map test weight average changed.
        /// </summary>
        public event EventHandler? TestWeightAverageChanged;

        /// <summary>
        /// This event is raised after the map yield average changed.
        /// </summary>
        public event EventHandler? YieldAverageChanged;

        /// <summary>
        /// This property holds the current moisture average.
        /// </summary>
        public double? MoistureAverage => _moistureAverager.Mean;

        /// <summary>
        /// This property holds the last computed repetitive ID.
        /// </summary>
        public RepetitiveId RepetitiveId { get; }

        /// <summary>
        /// This property holds the current test weight average.
        /// </summary>
        public double? TestWeightAverage => _testWeightAverager.Mean;

        /// <summary>
        /// This property holds the current yield average.
        /// </summary>
        public double? YieldAverage => _yieldAverager.Mean;

        /// <inheritdoc />
        public void ChangeYieldSettings(YieldSettings yieldSettings)
        {
            // The swap is done under _lock so that GetYieldDataPoint never sees a calculator
            // change partway through a computation.
            lock (_lock)
            {
                // Before starting recalculate, if the yield calculator properties change 
                // (probably due to recipe change), recreate the calculator now.
                _yieldCalculator = new YieldCalculator(yieldSettings.StandardBulkDensity,
                    yieldSettings.StandardMoisture, yieldSettings.PlotWidth,
                    yieldSettings.PlotDepth);
            }

            // Store the moisture used for plots without moisture data.
            _expectedMoisture = yieldSettings.StandardMoisture;

            // Only yield depends on the yield settings, so the moisture and test weight averages
            // are kept. The request is queued so it runs in order after any pending Add requests.
            QueueCalculateRequest(new RecalculateYieldRequest());
        }

        /// <summary>
        /// Dispose this provider.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// This method will recalculate all its averages.
        /// This is useful in case the storage gets new plot data that wasn't
        /// automatically detected and pushed to this provider.
        /// </summary>
        /// <remarks>
        /// <para>
        /// There is currently no active recommendation to use this as the changed events should detect data
        /// added to the underlying storage. If your implementation does gets un-signaled data added,
        /// you can call this function to manually refresh the average but it will run regardless of
        /// whether or not any new data was added.
        /// </para>
        /// <para>
        /// The only notable use of this would be in cloud mapping where a cloud app asks the map to
        /// refresh after it has already finished syncing and the signaled events did not catch it.
        /// </para>
        /// </remarks>
        public void RequestRecalculate()
        {
            QueueCalculateRequest(new RecalculateAllRequest());
        }

        /// <summary>
        /// Create an instance of the provider using the specified map client.
        /// </summary>
        /// <param name="units">This units.</param>
        /// <param name="storageAccess">Where to look for the data.</param>
        /// <param name="settings">The yield settings.</param>
        /// <returns>The newly constructed provider.</returns>
        public static async Task<AverageProvider> Create(Units units, IMapStorageAccess storageAccess, YieldSettings settings)
        {
            var weightTrait = await storageAccess.Storage!.GetTrait("Weight");
            // A repetitive Weight trait makes every read use today's repetition, and it also
            // selects the forage yield formula for imperial units.
            var repetitiveId = weightTrait != null && weightTrait.Repetitive ? RepetitiveId.Today : RepetitiveId.None;
            var moistureTrait = await storageAccess.Storage.GetTrait("Moisture");

            // The map is treated as having moisture exactly when a Moisture trait exists, whether
            // or not any plot has a value.
            return new AverageProvider(units, storageAccess, settings, moistureTrait != null, repetitiveId);
        }

        /// <summary>
        /// Recalculate all averages using the current pool.
        /// </summary>
        /// <param name="cancellationToken">Token used to stop the recalculation.</param>
        /// <returns>A <see cref="Task"/> for the asynchronous call.</returns>
        public async Task RecalculateAll(CancellationToken cancellationToken)
        {
            RaiseRecalculatingMoistureAverage();
            RaiseRecalculatingTestWeightAverage();
            RaiseRecalculatingYieldAverage();

            // Reset all averagers.
            _yieldAverager.Reset();
            _moistureAverager.Reset();
            _testWeightAverager.Reset();

            var plots = await _storage!.GetPlotsInSequenceOrder(NavigationOrder.Harvest);

            await foreach (var data in plots.Where(IsInsideBounds)
                .ToAsyncEnumerable()
                .SelectAwait(async plot =>
                {
                    var weightData = await _storage.GetWeightData(plot, RepetitiveId);
                    var moistureData = await _storage.GetMoistureData(plot, RepetitiveId);
                    var testWeightData = await _storage.GetTestWeightData(plot, RepetitiveId);

                    return (Weight: weightData, Moisture: moistureData, TestWeight: testWeightData);
                })
                .WithCancellation(cancellationToken))
            {
                // Cancelling stops the loop early without raising the Changed events. The
                // averagers are left reset and only partly filled.
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                // On a map that has a moisture trait, a plot without moisture contributes neither
                // moisture nor yield. On a map without one, every plot counts, using
                // _expectedMoisture.
                if (data.Moisture != null || !_hasMoisture)
                {
                    // Some plots will have a default moisture value even if not set from the sensor.
                    // These will be used and weighted like any other moisture point.
                    var moisturePointValue = data.Moisture ?? _expectedMoisture;

                    _moistureAverager.AddDataPoint(moisturePointValue);

                    if (data.Weight != null)
                    {
                        _yieldAverager.AddDataPoint(GetYieldDataPoint(data.Weight.Value, moisturePointValue));
                    }
                }

                if (data.TestWeight != null)
                {
                    // Storage holds test weight in kg/hl. It is converted to lb/bu for display
                    // only when the units are imperial, so the mean is in display units.
                    var testWeightDisplayUnit = _units == Units.Metric ? Unit.KilogramsPerHectoliter : Unit.PoundsPerBushel;
                    var testWeightPoint = UnitConverter.ConvertValue(data.TestWeight.Value, Unit.KilogramsPerHectoliter, testWeightDisplayUnit);
                    _testWeightAverager.AddDataPoint(testWeightPoint);
                }
            }

            RaiseMoistureAverageChanged();
            RaiseTestWeightAverageChanged();
            RaiseYieldAverageChanged();
        }

        /// <summary>
        /// Recalculate the moisture average using the current pool.
        /// </summary>
        /// <returns>A <see cref="Task"/> for the asynchronous call.</returns>
        public async Task RecalculateMoisture(CancellationToken cancellationToken)
        {
            RaiseRecalculatingMoistureAverage();

            _moistureAverager.Reset();

            var plots = await _storage!.GetPlotsInSequenceOrder(NavigationOrder.Harvest);

            // Unlike RecalculateAll, plots without moisture are skipped here rather than given the
            // expected moisture. On a map without a moisture trait, this therefore gives a
            // different mean.
            await foreach (var data in plots.Where(IsInsideBounds)
                .ToAsyncEnumerable()
                .SelectAwait(async plot => await _storage.GetMoistureData(plot, RepetitiveId))
                .Where(moistureData => moistureData != null)
                .WithCancellation(cancellationToken))
            {
                _moistureAverager.AddDataPoint(data!.Value);
            }

            RaiseMoistureAverageChanged();
        }

        /// <summary>
        /// Recalculate the test weight average using the current pool.
        /// </summary>
        /// <returns>A <see cref="Task"/> for the asynchronous call.</returns>
        public async Task RecalculateTestWeight(CancellationToken cancellationToken)
        {
            RaiseRecalculatingTestWeightAverage();

            _testWeightAverager.Reset();

            var plots = await _storage!.GetPlotsInSequenceOrder(NavigationOrder.Harvest);

            await foreach (var data in plots.Where(IsInsideBounds)
                .ToAsyncEnumerable()
                .SelectAwait(async plot => await _storage.GetTestWeightData(plot, RepetitiveId))
                .Where(moistureData => moistureData != null)
                .WithCancellation(cancellationToken))
            {
                var testWeightDisplayUnit = _units == Units.Metric ? Unit.KilogramsPerHectoliter : Unit.PoundsPerBushel;
                var testWeightPoint = UnitConverter.ConvertValue(data!.Value, Unit.KilogramsPerHectoliter, testWeightDisplayUnit);
                _testWeightAverager.AddDataPoint(testWeightPoint);
            }

            RaiseTestWeightAverageChanged();
        }

        /// <summary>
        /// Recalculate the yield average using the current pool.
        /// </summary>
        /// <returns>A <see cref="Task"/> for the asynchronous call.</returns>
        public async Task RecalculateYield(CancellationToken cancellationToken)
        {
            RaiseRecalculatingYieldAverage();

            _yieldAverager.Reset();

            var plots = await _storage!.GetPlotsInSequenceOrder(NavigationOrder.Harvest);

            await foreach (var data in plots.Where(IsInsideBounds)
                .ToAsyncEnumerable()
                .SelectAwait(async plot =>
                {
                    var weightData = await _storage.GetWeightData(plot, RepetitiveId);
                    var moistureData = await _storage.GetMoistureData(plot, RepetitiveId);

                    return (Weight: weightData, Moisture: moistureData);
                })
                .WithCancellation(cancellationToken))
            {
                // This matches RecalculateAll: a missing moisture value drops the plot only when
                // the map actually has a moisture trait.
                if (data.Moisture == null && _hasMoisture)
                {
                    continue;
                }

                // Some plots (for example Ryegrass Baleage) will have a default moisture value
                // even if not set from the sensor. If this is the case, use the default
                // moisture to use weight to compute yield.
                if (data.Weight != null)
                {
                    _yieldAverager.AddDataPoint(
                        GetYieldDataPoint(data.Weight.Value, data.Moisture ?? _expectedMoisture));
                }
            }
            RaiseYieldAverageChanged();
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Cancel the queue.
                _requestChannel.Dispose();

                // Disconnect from the storage
                if (_storage != null)
                {
                    // The handler is removed so the storage no longer holds this provider alive or
                    // calls into a disposed channel.
                    _storageAccess!.TraitDataChanged -= WhenTraitDataChanges;
                }
            }
        }

        /// <summary>
        /// Raise <see cref="MoistureAverageChanged"/>.
        /// </summary>
        protected virtual void RaiseMoistureAverageChanged()
        {
            MoistureAverageChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raise <see cref="RecalculatingMoistureAverage"/>.
        /// </summary>
        protected virtual void RaiseRecalculatingMoistureAverage()
        {
            RecalculatingMoistureAverage?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raise <see cref="RecalculatingTestWeightAverage"/>.
        /// </summary>
        protected virtual void RaiseRecalculatingTestWeightAverage()
        {
            RecalculatingTestWeightAverage?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raise <see cref="RecalculatingYieldAverage"/>.
        /// </summary>
        protected virtual void RaiseRecalculatingYieldAverage()
        {
            RecalculatingYieldAverage?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raise <see cref="TestWeightAverageChanged"/>.
        /// </summary>
        protected virtual void RaiseTestWeightAverageChanged()
        {
            TestWeightAverageChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raise <see cref="YieldAverageChanged"/>.
        /// </summary>
        protected virtual void RaiseYieldAverageChanged()
        {
            YieldAverageChanged?.Invoke(this, EventArgs.Empty);
        }

        private async Task AddMoisture(AddMoistureRequest request)
        {
            // A deleted or cleared value is not read back as a value, so nothing is added.
            // Removals never lower the count until a full recalculation.
            if (await _storage!.GetMoistureData(request.Key.PlotKey, RepetitiveId) is { } moisture)
            {
                _moistureAverager.AddDataPoint(moisture);
                RaiseMoistureAverageChanged();
            }
        }

        private async Task AddTestWeight(AddTestWeightRequest request)
        {
            if (await _storage!.GetTestWeightData(request.Key.PlotKey, RepetitiveId) is { } testWeight)
            {
                var testWeightDisplayUnit = _units == Units.Metric ? Unit.KilogramsPerHectoliter : Unit.PoundsPerBushel;
                var testWeightPoint = UnitConverter.ConvertValue(testWeight, Unit.KilogramsPerHectoliter, testWeightDisplayUnit);
                _testWeightAverager.AddDataPoint(testWeightPoint);
                RaiseTestWeightAverageChanged();
            }
        }


        /// <summary>
        /// Moisture is read first so both values come from the same plot and repetition. A plot
        /// without weight adds nothing. On a map with a moisture trait, a plot without moisture
        /// also adds nothing, and the expected moisture is used only when the map has no moisture
        /// trait at all.
        /// </summary>
        private async Task AddWeightMoisture(AddWeightMoistureRequest request)
        {
            var moisture = await _storage!.GetMoistureData(request.Key.PlotKey, RepetitiveId);
            if (await _storage.GetWeightData(request.Key.PlotKey, RepetitiveId) is { } weight)
            {
                if (moisture == null && !_hasMoisture)
                {
                    _yieldAverager.AddDataPoint(GetYieldDataPoint(weight, _expectedMoisture));
                    RaiseYieldAverageChanged();
                }
                else if(moisture is not null)
                {
                    _yieldAverager.AddDataPoint(GetYieldDataPoint(weight, moisture.Value));
                    RaiseYieldAverageChanged();
                }
            }
        }

        /// <summary>
        /// Given the weight data and moisture data, use the yield calculator to determine the yield data point.
        /// </summary>
        /// <param name="weightData">Weight data</param>
        /// <param name="moistureData">Moisture data</param>
        /// <returns>The yield data point, or 0 when no calculator is available.</returns>
        private double GetYieldDataPoint(double weightData, double moistureData)
        {
            // With Metric units the yield is metric. With imperial units, the standard yield is
            // used when RepetitiveId is None and the forage yield otherwise. Weight is always
            // converted to metric first, because the calculator expects metric input.
            lock (_lock)
            {
                // No calculator available, so no yield data points
                if (_yieldCalculator == null)
                {
                    // A yield of 0 is still added to the averager by the callers, so it pulls the
                    // mean down.
                    return 0.0;
                }

                var convertedWeightData = GrainGageDataUnits.WeightDataSourceUnits.ConvertToMetric(weightData);
                var yieldPoint = _units == Units.Metric
                    ? _yieldCalculator.CalculateMetricYield(moistureData, convertedWeightData)
                    : RepetitiveId.IsNone
                        ? _yieldCalculator.CalculateStandardYield(moistureData, convertedWeightData)
                        : _yieldCalculator.CalculateForageYield(moistureData, convertedWeightData);

                return yieldPoint;
            }
        }

        /// <summary>
        /// The unbounded channel calls this for one request at a time. That keeps the averagers
        /// from being reset by a recalculation while an Add request is adding points to them.
        /// Requests already in the queue are skipped once disposal cancels the token.
        /// </summary>
        private async Task HandleCalculateRequest(CalculateRequest request, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // Recalculate requests reset their averagers and rebuild them, while Add requests only
            // append one point. An Add that is processed after a rebuild which already read the
            // same plot therefore counts that plot twice. Unknown request types are ignored.
            switch (request)
            {
                case RecalculateAllRequest:
                    await RecalculateAll(cancellationToken);
                    break;

                case RecalculateYieldRequest:
                    await RecalculateYield(cancellationToken);
                    break;

                case AddTestWeightRequest addTestWeightRequest:
                    await AddTestWeight(addTestWeightRequest);
                    break;

                case AddMoistureRequest addMoistureRequest:
                    await AddMoisture(addMoistureRequest);
                    break;

                case AddWeightMoistureRequest addWeightMoistureRequest:
                    await AddWeightMoisture(addWeightMoistureRequest);
                    break;
            }
        }

        private bool IsInsideBounds(PlotKey plotKey)
        {
            // Bounds are inclusive on both ends. Without a sub-map, every plot counts.
            if (_subMapContext != null)
            {
                // Check that the plot is within submap bounds
                if (plotKey.PlotRange > _subMapContext.MapBounds.EndRange ||
                    plotKey.PlotRange < _subMapContext.MapBounds.StartRange)
                {
                    return false;
                }
                if (plotKey.PlotRow > _subMapContext.MapBounds.EndRow || plotKey.PlotRow < _subMapContext.MapBounds.StartRow)
                {
                    return false;
                }
            }

            return true;
        }

        private void QueueCalculateRequest(CalculateRequest request)
        {
            // The result is ignored. After disposal the write can fail, and the request is dropped
            // without any notice.
            _requestChannel.TryWrite(request);
        }

        /// <summary>
        /// Runs on the storage event's thread. It only queues requests, so the storage reads happen
        /// on the channel handler and not inside the event. Moisture and weight for a plot arrive
        /// as separate changes. The first change for a plot goes on the wait list, and the second
        /// one queues a single yield point. For example, a Weight change for a plot puts it on the
        /// list, and the later Moisture change removes it and queues AddWeightMoistureRequest. Two
        /// edits to the same trait on one plot also pair up like this, because only the plot key is
        /// tracked.
        /// </summary>
        private void WhenTraitDataChanges(object sender, PlotDataChangedEventArgs<TraitDataKey> e)
        {
            // Ignore non-data related signals. Ie: adding a plot or adding/removing a trait.
            if (e.DataKey == null)
            {
                return;
            }

            // Ignore any data not within our current submap constraints (if this isn't the main map)
            if (!IsInsideBounds(e.DataKey.PlotKey))
            {
                return;
            }

            // If test weight was modified, update the displayed test weight.
            if ("TestWeight".Equals(e.DataKey.TraitName))
            {
                QueueCalculateRequest(new AddTestWeightRequest(e.DataKey));
            }

            // If moisture was modified, update the displayed moisture.
            if ("Moisture".Equals(e.DataKey.TraitName))
            {
                QueueCalculateRequest(new AddMoistureRequest(e.DataKey));
            }

            // If moisture (or weight) were modified, update the displayed yield.
            if ("Moisture".Equals(e.DataKey.TraitName) ||
                "Weight".Equals(e.DataKey.TraitName))
            {
                // The wait list is guarded by _lock because trait change events may come from more
                // than one thread.
                lock (_lock)
                {
                    // If the moisture and weight for data source have updated in their passes, then add point.
                    // Or if the moisture was left out for some varieties, add the point.
                    if (_yieldWaitList.Contains(e.DataKey.PlotKey) || !_hasMoisture)
                    {
                        // RemoveAll rather than Remove clears every copy, so no stale entry for
                        // the plot can trigger a later pairing.
                        _yieldWaitList.RemoveAll(x => x == e.DataKey.PlotKey);
                        QueueCalculateRequest(new AddWeightMoistureRequest(e.DataKey));
                    }
                    else
                    {
                        // Track this one until the moisture arrives.
                        _yieldWaitList.Add(e.DataKey.PlotKey);
                    }
                }
            }
        }
    }
}
