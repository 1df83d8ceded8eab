/*
 * Event data carrying a navigation info snapshot, assigned at construction and exposed read-only
 * to handlers.
 */
using System;

namespace DorneBex.Gis.Positioning
{
    public class NavigationInfoChangedEventArgs : EventArgs
    {
        public NavigationInfoChangedEventArgs( NavigationInfo navigationInfo )
        {
            NavigationInfo = navigationInfo;
        }

        public NavigationInfo NavigationInfo { get; }
    }
}
