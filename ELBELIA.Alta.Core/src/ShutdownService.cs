/*
 * Broadcasts the shutdown messages through the default weak-reference messenger.
 */
using CommunityToolkit.Mvvm.Messaging;

namespace ELBELIA.Alta;

public static class ShutdownService
{
    public static async Task<ShutdownPendingMessage> NotifyShutdownPending()
    {
        ShutdownPendingMessage message = new();
        await WeakReferenceMessenger.Default.Send( message );
        // The same instance is returned so the caller can read Cancel after recipients have run.
        return message;
    }

    public static async Task NotifyShutdown()
    {
        ShutdownMessage message = new();
        await WeakReferenceMessenger.Default.Send( message );
    }
}
