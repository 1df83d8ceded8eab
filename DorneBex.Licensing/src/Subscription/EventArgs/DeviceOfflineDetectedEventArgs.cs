namespace DorneBex.Licensing.Subscription.EventArgs;

/// <summary>
/// The event args for the device offline detected event
/// </summary>
public class DeviceOfflineDetectedEventArgs : AsyncEventArgs
{
    private readonly string _message;
    public DeviceOfflineDetectedEventArgs(string message)
    {
        // Carries the reason text passed by whoever raised the offline event. It is stored
        // unchanged.
        _message = message;
    }

    /// <summary>
    /// the reason for the device going offline
    /// </summary>
    public string Message { get => _message; }
}
