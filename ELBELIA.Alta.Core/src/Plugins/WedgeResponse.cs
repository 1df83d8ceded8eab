#nullable enable

namespace ELBELIA.Alta.Plugins;

/// <summary>
/// Describes a response from a scan.
/// </summary>
public class WedgeResponse
{
    private static WedgeResponse? _manualResponse;
    private static WedgeResponse? _noneResponse;

    /// <summary>
    /// Creates an instance.
    /// </summary>
    public WedgeResponse(
        WedgeAction action,
        object? value)
    {
        Action = action;
        Value = value;
    }

    public WedgeAction Action { get; }

    /// <summary>
    /// Returns a generic response that notes the user chose a manual input method.
    /// </summary>
    public static WedgeResponse Manual {
        // Created on first use and then shared; two threads starting at the same time may each
        // build one, which is harmless because the instances are equal in content.
        get => _manualResponse ?? (_manualResponse = new WedgeResponse(WedgeAction.Manual, null));
    }

    /// <summary>
    /// Returns a generic response that lists no information.
    /// </summary>
    public static WedgeResponse None {
        // A single shared instance carrying WedgeAction.None and a null value.
        get => _noneResponse ?? (_noneResponse = new WedgeResponse(WedgeAction.None, null));
    }

    public object? Value { get; }
}
