/*
 * Static relay for toast and user notifications. Raising either event with no subscribers does
 * nothing, and subscribers stay referenced until they unsubscribe.
 */
using System;

namespace DorneBex.Gis;

public static class NotificationHelper
{
    public static event EventHandler<NotificationArgs>? Toast;
    public static event EventHandler<NotificationArgs>? User;

    public static void SendToast(object? sender, NotificationArgs args) => Toast?.Invoke(sender, args);

    public static void SendUser(object? sender, NotificationArgs args) => User?.Invoke(sender, args);
}
