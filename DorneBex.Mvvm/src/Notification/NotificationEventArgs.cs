/*
 * Carries a typed notification as AsyncEventArgs, so NotificationHub can await its handlers.
 */
namespace DorneBex.Mvvm.Notification;

public class NotificationEventArgs<T> : AsyncEventArgs
    where T : Notification
{
    public NotificationEventArgs(T notification)
    {
        Notification = notification;
    }

    public T Notification { get; }
}
