/*
 * Asks listeners on the default WeakReferenceMessenger whether to shut down, and tells them when
 * it does.
 */
using CommunityToolkit.Mvvm.Messaging;
using DorneBex.Mvvm.Notification;

namespace InstallerUI;

public static class ShutdownService
{
    public const string ConfirmShutdownMessage = "ConfirmSutdown";
    public const string NotifyShutdownMessage = "NotifyShutdown";

    public static bool CanShutdown()
    {
        bool shouldNotify = false;

        // Recipients that call back during Send are counted. If any one passes true, CanShutdown
        // returns false; with no replies it returns true.
        WeakReferenceMessenger.Default.Send(new NotificationMessageAction<bool>(ConfirmShutdownMessage, (bool notify) =>
        {
            shouldNotify |= notify;
        }));

        return !shouldNotify;
    }

    public static void NotifyShutdown()
    {
        WeakReferenceMessenger.Default.Send(new NotificationMessage(NotifyShutdownMessage));
    }
}
