using System;

namespace ELBELIA.Alta.Plugins;

/// <summary>
/// Provides data for the <see cref="HarvestScreenHub.HarvestScreenChanged"/> event.
/// </summary>
public class HarvestScreenChangedEventArgs : EventArgs
{
    /// <summary>
    /// The buttons themselves are kept, not their names, so NewValue and OldValue read Name when
    /// they are asked for.
    /// </summary>
    private readonly HarvestButton? _current;
    private readonly HarvestButton? _previous;

    /// <summary>
    /// Initializes a new instance of the <see cref="HarvestScreenChangedEventArgs"/> class.
    /// </summary>
    /// <param name="previous">
    /// The previously selected <see cref="HarvestButton"/>.
    /// </param>
    /// <param name="current">
    /// The newly selected <see cref="HarvestButton"/>.
    /// </param>
    public HarvestScreenChangedEventArgs(HarvestButton? previous, HarvestButton? current)
    {
        // Either button may be null, for example when there is no screen before or after the
        // change; the name properties then return null.
        _previous = previous;
        _current = current;
    }

    /// <summary>
    /// Gets the name of the newly selected button.
    /// </summary>
    public string? NewValue => _current?.Name;

    /// <summary>
    /// Gets the name of the previously selected button.
    /// </summary>
    public string? OldValue => _previous?.Name;
}
