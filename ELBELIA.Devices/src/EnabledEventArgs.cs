/*
 * Event data for something becoming enabled, noting whether it came back through a reconnect.
 */
#nullable enable


namespace ELBELIA.Devices;

public class EnabledEventArgs : AsyncEventArgs
{
    public EnabledEventArgs(IEnableable enableable, bool isReconnect)
    {
        Enableable = enableable;
        IsReconnect = isReconnect;
    }

    public IEnableable Enableable { get; }
    public bool IsReconnect { get; }
}
