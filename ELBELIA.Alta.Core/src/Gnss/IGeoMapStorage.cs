using System.Collections.Generic;
using System.Threading.Tasks;

using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Devices;

using DorneBex.Gis.Geometry;

namespace ELBELIA.Alta.Gnss
{
    /// <summary>
    /// An amalgamation interface for all types of map storage that supports Gnss.
    /// </summary>
    public interface IGeoMapStorage : IMapStorage
    {
        /// <summary>
        /// Removes the given field region from the map storage.
        /// </summary>
        Task DeleteFieldRegion(FieldRegion fieldRegion);

        /// <summary>
        /// Gets the as-planted polygon for the plot that is identified by the given map data.
        /// </summary>
        /// <param name="plotKey">The plot key.</param>
        /// <param name="repetitiveId">The repetitive id.</param>
        /// <returns>The as-planted polygon.</returns>
        Task<Polygon2D> GetAsPlantedPlotPolygon(PlotKey plotKey, RepetitiveId repetitiveId);

        /// <summary>
        /// Gets the driven tracks.
        /// </summary>
        /// <returns>The driven tracks.</returns>
        Task<List<List<Point2D>>> GetDrivenTracks();

        /// <summary>
        /// Returns all field regions saved in this map.
        /// </summary>
        Task<IReadOnlyList<FieldRegion>> GetFieldRegions();

        /// <summary>
        /// Reads the flag stored by SaveHarvestAbLineCaptureFlag.
        /// </summary>
        Task<bool> GetHarvestAbLineCaptureFlag();

        /// <summary>
        /// Returns the A point as first captured, kept apart from any later adjusted A and B lines.
        /// </summary>
        Task<Point2D> GetOriginalCapturedAPoint();

        /// <summary>
        /// Returns the B point as first captured; pairs with GetOriginalCapturedAPoint.
        /// </summary>
        Task<Point2D> GetOriginalCapturedBPoint();

        /// <summary>
        /// Returns the plot dimensions stored together with the A and B lines.
        /// </summary>
        Task<PlotDimension> GetPlotDimensions();

        /// <summary>
        /// Gets the number of rows per plot.
        /// </summary>
        Task<int?> GetRowsPerPlot();

        /// <summary>
        /// Reads the stacked plots configuration written by SetStackedPlotsConfiguration.
        /// </summary>
        Task<ELBELIA.Gnss.Plugin.StackedPlotsConfiguration> GetStackedPlotsConfiguration();

        /// <summary>
        /// Check this before TryGetABLines to tell whether lines were ever saved.
        /// </summary>
        Task<bool> HasABLines();

        /// <summary>
        /// Saves the A and B lines.
        /// </summary>
        /// <param name="abLines">The ab lines.</param>
        /// <param name="plotDimensions">The plot dimensions.</param>
        /// <returns>An awaitable task.</returns>
        Task SaveABLines(FieldABLine[] abLines, PlotDimension plotDimensions);

        /// <summary>
        /// Saves the trait data for the given identifier.
        /// </summary>
        /// <param name="plotKey">The plot key.</param>
        /// <param name="cycleNumber">The cycle number.</param>
        /// <param name="bulkCycleData">The bulk cycle data to save.</param>
        /// <returns>An awaitable task.</returns>
        Task SaveCycleData(PlotKey plotKey, int cycleNumber, IEnumerable<TraitData> bulkCycleData);

        /// <summary>
        /// Saves the trait data for the given identifier.
        /// </summary>
        /// <param name="plotKey">The plot key.</param>
        /// <param name="bulkPlotData">The bulk plot data to save.</param>
        /// <returns>An awaitable task.</returns>
        Task SavePlotData(PlotKey plotKey, IEnumerable<TraitData> bulkPlotData);

        /// <summary>
        /// Saves the driven tracks.
        /// </summary>
        /// <param name="points">The points.</param>
        /// <returns>An awaitable task.</returns>
        Task SaveDrivenTracks(List<List<Point2D>> points);

        /// <summary>
        /// Saves the given field region to the map storage.
        /// </summary>
        Task SaveFieldRegion(FieldRegion fieldRegion);

        /// <summary>
        /// Stores whether A and B lines were captured during harvest.
        /// </summary>
        Task SaveHarvestAbLineCaptureFlag(bool value);

        /// <summary>
        /// Stores the A point as captured, before any adjustment.
        /// </summary>
        Task SaveOriginalCapturedAPoint(Point2D aPoint);

        /// <summary>
        /// Stores the B point as captured, before any adjustment.
        /// </summary>
        Task SaveOriginalCapturedBPoint(Point2D bPoint);

        /// <summary>
        /// Saves the number of rows per plot.
        /// </summary>
        /// <param name="rowsPerPlot">The number of rows per plot.</param>
        Task SaveRowsPerPlot(int rowsPerPlot);

        /// <summary>
        /// Replaces the stored stacked plots configuration.
        /// </summary>
        Task SetStackedPlotsConfiguration(ELBELIA.Gnss.Plugin.StackedPlotsConfiguration stackedPlotsConfiguration);

        /// <summary>
        /// Tries to get the A and B lines.
        /// </summary>
        /// <returns>The a and b lines.</returns>
        Task<FieldABLine[]> TryGetABLines();
    }

    /// <summary>
    /// Describes stacked plots: how many plots share a stack and the alley length between stacks.
    /// </summary>
    public interface IStackedPlotInfoProvider
    {
        /// <summary>
        /// When false, PlotsPerStack and StackAlleyLength have no stacking meaning.
        /// </summary>
        bool HasStackedPlots { get; }
        int PlotsPerStack { get; }
        double StackAlleyLength { get; }
    }
}
