/*
 * Supplies per-plot display data for a spatial map: a display pair of strings, a style and a text,
 * each by plot key, plus legend and settings view models. Load prepares it asynchronously.
 * NotifyMapInvalidated pairs with the MapInvalidated event. NotifyPlotsInvalidated pairs with
 * PlotInvalidated and takes any number of plot keys, including none.
 */
using System;
using System.Threading.Tasks;

namespace ELBELIA.Alta.Spatial
{
    public interface ISpatialProvider : IDisposable
    {
        ISpatialLegendViewModel Legend { get; }
        public event EventHandler<SpatialMapInvalidatedEventArgs>? MapInvalidated;
        public event EventHandler<SpatialPlotInvalidatedEventArgs>? PlotInvalidated;
        ISpatialSettingsViewModel Settings { get; }
        Tuple<string, string> GetDisplayPlot(Map.PlotKey plotKey);
        ValueTask<SpatialStyle> GetPlotStyle(Map.PlotKey plotKey);
        ValueTask<string> GetPlotText(Map.PlotKey plotKey);
        void NotifyMapInvalidated();
        void NotifyPlotsInvalidated(params Map.PlotKey[] invalidatedPlots);
        Task Load();
    }
}
