/*
 * Carries a request for a run of navigation positions: where to start, how many, and in which
 * sequence direction. NavigationList starts as null and is settable for the result.
 */
using System;
using System.Collections.Generic;

namespace ELBELIA.Alta.Navigation;

public class NavigationListRequestEventArgs : EventArgs
{
    public NavigationListRequestEventArgs(NavPosition startPosition, int numberOfPositions,
        NavigationSequenceDirection direction)
    {
        StartPosition = startPosition;
        NavigationSequenceDirection = direction;
        NumberOfPositions = numberOfPositions;
    }

    public IList<NavPosition> NavigationList { get; set; } = null!;

    public NavigationSequenceDirection NavigationSequenceDirection { get; }

    public int NumberOfPositions { get; }

    public NavPosition StartPosition { get; }
}
