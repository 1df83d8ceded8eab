/*
 * Wraps a ToastNotification to give it value equality. Two wrappers are equal when their Caption,
 * Message, Priority and Severity match, even when they wrap distinct notification objects.
 */
using System;
using DorneBex.Mvvm.Notification;

namespace DorneBex.Wpf.Views;

internal class ToastNotificationWrapper
{
    private readonly ToastNotification _toastNotification;

    public ToastNotificationWrapper(ToastNotification toastNotification)
    {
        _toastNotification = toastNotification;
    }

    public string Caption => _toastNotification.Caption;

    public string Message => _toastNotification.Message;

    public NotificationPriority Priority => _toastNotification.Priority;

    public NotificationSeverity Severity => _toastNotification.Severity;

    /// <summary>
    /// Hashes the same four values that Equals compares, so equal wrappers always share a hash
    /// code.
    /// </summary>
    public override int GetHashCode()
    {
        return HashCode.Combine(Caption, Message, Priority, Severity);
    }

    public override bool Equals(object? obj)
    {
        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        if (obj is not ToastNotificationWrapper toastNotificationWrapper)
        {
            return false;
        }

        // The static object.Equals treats two null strings as equal, and a null compared with a
        // non-null string as unequal.
        return Equals(Caption, toastNotificationWrapper.Caption) &&
               Equals(Message, toastNotificationWrapper.Message) &&
               Priority == toastNotificationWrapper.Priority &&
               Severity == toastNotificationWrapper.Severity;
    }
}
