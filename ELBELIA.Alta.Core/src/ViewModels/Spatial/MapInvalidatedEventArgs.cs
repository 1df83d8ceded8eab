using System;
using System.Windows;

namespace ELBELIA.Alta.ViewModels.Spatial;

// We need to know how much of the screen actually changed, as that will dictate what we
// need to redraw on the screen.
public class MapInvalidatedEventArgs : EventArgs
{
    #region Constructors

    public MapInvalidatedEventArgs(Rect clip)
    {
        ClipRectangle = clip;
    }

    #endregion Constructors

    #region Properties

    public Rect ClipRectangle { get; }

    #endregion Properties
}
