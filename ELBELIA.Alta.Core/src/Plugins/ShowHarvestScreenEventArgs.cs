#nullable enable

namespace ELBELIA.Alta.Plugins;

/// <summary>
/// Describes arguments when <see cref="IShowHarvestScreenService.ShowScreen"/> is triggered.
/// </summary>
public class ShowHarvestScreenEventArgs : AsyncEventArgs
{
    /// <summary>
    /// Creates an instance.
    /// </summary>
    public ShowHarvestScreenEventArgs(HarvestScreenRequest harvestScreenRequest) {
        // The request is stored as given, with no null check.
        this.HarvestScreenRequest = harvestScreenRequest;
    }

    /// <summary>
    /// Harvest screen request.
    /// </summary>
    public HarvestScreenRequest HarvestScreenRequest { get; }
}
