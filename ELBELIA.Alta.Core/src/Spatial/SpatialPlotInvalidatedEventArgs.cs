/*
 * Carries the plots to redraw; a null argument becomes an empty list, never null.
 */
using ELBELIA.Alta.Map;

namespace ELBELIA.Alta.Spatial;

public class SpatialPlotInvalidatedEventArgs : EventArgs
{
  public SpatialPlotInvalidatedEventArgs(params PlotKey[] invalidatedPlots)
  {
    InvalidatedPlots = invalidatedPlots != null ? invalidatedPlots.ToList() : new List<PlotKey>();
  }

  public IList<PlotKey> InvalidatedPlots { get; }
}
