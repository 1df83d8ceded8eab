using System;
using System.Threading.Tasks;

namespace ELBELIA.Alta.Plugins;

/// <summary>
/// Represents a centralized hub that notifies listeners of any harvest screen requests.
/// </summary>
public static class HarvestScreenHub
{
    /// <summary>
    /// Event raised when the value of the <see cref="HarvestScreenManager.CurrentScreenRequest"/> property changes.
    /// </summary>
    public static event EventHandler<HarvestScreenChangedEventArgs>? HarvestScreenChanged;

    /// <summary>
    /// Raises the <see cref="HarvestScreenChanged"/> event.
    /// </summary>
    /// <param name="manager">
    /// The <see cref="HarvestScreenManager"/> raising the event.
    /// </param>
    /// <param name="previous">
    /// The previously selected <see cref="HarvestButton"/>.
    /// </param>
    /// <param name="current">
    /// The newly selected <see cref="HarvestButton"/>.
    /// </param>
    public static void RaiseHarvestScreenChanged(HarvestScreenManager manager,
        HarvestButton? previous, HarvestButton? current)
    {
        // The manager is only checked for null and is not passed on; the event is raised with a
        // null sender.
        ArgumentNullException.ThrowIfNull(manager, nameof(manager));

        // Subscribers run synchronously on the caller's thread, in the order they subscribed.
        HarvestScreenChanged?.Invoke(null, new HarvestScreenChangedEventArgs(previous, current));
    }

    /// <summary>
    /// Event raised when a <see cref="HarvestScreenRequest"/> is sent.
    /// </summary>
    public static event EventHandler<ShowHarvestScreenEventArgs>? ShowHarvestScreenRequest;

    /// <summary>
    /// Requests can be sent only from inside this assembly, which is the path
    /// HarvestScreenRequest.Send takes.
    /// </summary>
    internal static ValueTask Send(HarvestScreenRequest harvestScreenRequest) =>
        RaiseShowHarvestScreenRequest(new ShowHarvestScreenEventArgs(harvestScreenRequest));

    /// <summary>
    /// The event args wrap the request, so a subscriber that handles it marks the same object the
    /// sender inspects afterwards.
    /// </summary>
    private static async ValueTask RaiseShowHarvestScreenRequest(ShowHarvestScreenEventArgs e)
    {
        // The caller waits until the subscribers have run before reading Handled; with no
        // subscribers nothing is invoked and the request stays unhandled.
        await ShowHarvestScreenRequest.InvokeAsync(null, e);
    }
}
