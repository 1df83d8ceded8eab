/*
 * Event data carrying one NavigationData value to handlers of a navigation update, fixed at
 * construction.
 */
namespace ELBELIA.Alta.Storage.Map;

using ELBELIA.Alta.Navigation;
using System;

public class NavigationDataUpdatedEventArgs : EventArgs
{
    public NavigationDataUpdatedEventArgs( NavigationData navigationData )
    {
        NavigationData = navigationData;
    }

    public NavigationData NavigationData { get; }
}
