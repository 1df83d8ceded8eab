namespace ELBELIA.Alta.Storage.Map;

using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using DorneBex.Mvvm;

/// <summary>
/// Provides information about changes to plot sequence numbers.
/// </summary>
public class SequenceNumberChangedEventArgs : AsyncEventArgs
{
    /// <summary>
    /// Carries the plot whose sequence number changed and its navigation order after the change.
    /// </summary>
    public SequenceNumberChangedEventArgs( PlotKey plotKey, NavigationOrder navigationOrder )
    {
        PlotKey = plotKey;
        NavigationOrder = navigationOrder;
    }

    public NavigationOrder NavigationOrder { get; }

    public PlotKey PlotKey { get;  }
}
