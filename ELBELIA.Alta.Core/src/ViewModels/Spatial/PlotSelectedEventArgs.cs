/*
 * Event data for a plot selection on the map; it carries the selected plot's position, fixed when
 * the arguments are created.
 */
using System;
using ELBELIA.Alta.Map;

namespace ELBELIA.Alta.ViewModels.Spatial;

public sealed class PlotSelectedEventArgs : EventArgs
{
    #region Constructors

    public PlotSelectedEventArgs(PlotPosition plotPosition)
    {
        PlotPosition = plotPosition;
    }

    #endregion Constructors

    #region Properties

    public PlotPosition PlotPosition { get; }

    #endregion Properties
}
