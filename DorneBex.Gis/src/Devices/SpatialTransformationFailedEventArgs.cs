/*
 * Event data pairing a received position's event args with two integer codes, FromSrid and ToSrid.
 * All three values are set once in the constructor and exposed through get-only properties, so a
 * handler cannot reassign them.
 */
using System;

using DorneBex.Gis.Positioning;

namespace DorneBex.Gis.Devices;

public class SpatialTransformationFailedEventArgs : EventArgs
{
    #region Constructors/Destructor

    public SpatialTransformationFailedEventArgs(GnssPositionReceivedEventArgs positionArgs, int fromSrid,
                                                int toSrid)
    {
        PositionArgs = positionArgs;
        FromSrid = fromSrid;
        ToSrid = toSrid;
    }

    #endregion

    #region Instance Properties

    public int FromSrid { get; }

    public GnssPositionReceivedEventArgs PositionArgs { get; }

    public int ToSrid { get; }

    #endregion
}
