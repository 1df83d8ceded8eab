/*
 * Base class for spatial map providers. It holds the map storage access, raises map and plot
 * invalidation events, and turns a physical plot key into the range and row strings shown to the
 * user. Derived classes supply the legend, settings, per-plot style and text. They may also
 * override Load, which by default completes at once. The instance GetDisplayPlot feeds the static
 * one with the storage's map context and display converter.
 */
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage.Map;
using DorneBex.Mvvm.ViewModel;
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace ELBELIA.Alta.Spatial
{
    public abstract class SpatialProvider : ViewModelBase, ISpatialProvider
    {
        /// <summary>
        /// All three constructors reject a null storage access and differ only in the logging they
        /// pass to the base view model.
        /// </summary>
        protected SpatialProvider(IMapStorageAccess storageAccess)
        {
            StorageAccess = storageAccess ?? throw new ArgumentNullException(nameof(storageAccess));
        }

        protected SpatialProvider(IMapStorageAccess storageAccess, Microsoft.Extensions.Logging.ILogger<SpatialProvider> logger)
            : base(logger)
        {
            StorageAccess = storageAccess ?? throw new ArgumentNullException(nameof(storageAccess));
        }

        protected SpatialProvider(IMapStorageAccess storageAccess, Microsoft.Extensions.Logging.ILoggerFactory loggerFactory)
            : base(loggerFactory)
        {
            StorageAccess = storageAccess ?? throw new ArgumentNullException(nameof(storageAccess));
        }

        public IMapStorageAccess StorageAccess { get; }

        public event EventHandler<SpatialMapInvalidatedEventArgs> MapInvalidated;
        public event EventHandler<SpatialPlotInvalidatedEventArgs> PlotInvalidated;

        public virtual Task Load()
        {
            return Task.CompletedTask;
        }

        public virtual Tuple<string, string> GetDisplayPlot(PlotKey plotKey)
        {
            return GetDisplayPlot(plotKey, StorageAccess.MapContext, StorageAccess.PlotDisplayConverter);
        }

        /// <summary>
        /// Called with no arguments, the event still fires and carries an empty array.
        /// </summary>
        public virtual void NotifyPlotsInvalidated(params PlotKey[] invalidatedPlots)
        {
            PlotInvalidated?.Invoke(this, new SpatialPlotInvalidatedEventArgs(invalidatedPlots));
        }

        /// <summary>
        /// This routes through the protected overload so a derived class can change how the map
        /// event is raised.
        /// </summary>
        public virtual void NotifyMapInvalidated()
        {
            NotifyMapInvalidated(new SpatialMapInvalidatedEventArgs());
        }

        /// <summary>
        /// The range is clamped to 1..RangesDeep and the row to 1..RowsWide before conversion. On a
        /// map 10 ranges deep, range 12 becomes 10 and range 0 becomes 1, so an out-of-map key
        /// shows the nearest edge plot.
        /// </summary>
        public static Tuple<string, string> GetDisplayPlot(PlotKey plotKey, MapProjectContext mapContext, PhysicalToDisplayConverter converter)
        {
            if (plotKey.PlotRange > mapContext.MapSize.RangesDeep)
            {
                plotKey.PlotRange = mapContext.MapSize.RangesDeep;
            }
            else if (plotKey.PlotRange < 1)
            {
                plotKey.PlotRange = 1;
            }

            if (plotKey.PlotRow > mapContext.MapSize.RowsWide)
            {
                plotKey.PlotRow = mapContext.MapSize.RowsWide;
            }
            else if (plotKey.PlotRow < 1)
            {
                plotKey.PlotRow = 1;
            }

            string filler = string.Empty;
            var position = converter.CalculateDisplayPosition(new PlotPosition(plotKey.PlotRange, plotKey.PlotRow));

            // Parity is tested on the clamped physical row, not the display row. On a four-row
            // map, rows 2 and 4 get an "x" appended and rows 1 and 3 do not.
            if ((mapContext.MapType == MapType.FourRow) && ((plotKey.PlotRow % 2) == 0))
            {
                filler = "x";
            }

            // The range is formatted with the invariant culture, and the row string is the display
            // row followed by any filler mark.
            return new Tuple<string, string>(position.Range.ToString(CultureInfo.InvariantCulture), position.Row + filler);
        }

        public abstract ISpatialLegendViewModel Legend { get; }

        public abstract ValueTask<SpatialStyle> GetPlotStyle(PlotKey plotKey);

        public abstract ValueTask<string> GetPlotText(PlotKey plotKey);

        public abstract ISpatialSettingsViewModel Settings { get; }

        protected virtual void NotifyMapInvalidated(SpatialMapInvalidatedEventArgs e)
        {
            MapInvalidated?.Invoke(this, e);
        }
    }
}
