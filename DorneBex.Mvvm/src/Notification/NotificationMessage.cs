/*
 * Plain message payloads. One holds a notification string, one also holds a callback that the
 * receiver runs with a value, and generic containers hold one content value plus, optionally, a
 * sender and notification text. Properties are fixed at construction.
 */
namespace DorneBex.Mvvm.Notification;

public class NotificationMessage
{
    public NotificationMessage(string notification)
    {
        Notification = notification;
    }

    public string Notification { get; }
}

public class NotificationMessageAction<T> : NotificationMessage
{
    private readonly Action<T> _action;

    public NotificationMessageAction(string notification, Action<T> action)
        : base(notification)
    {
        _action = action;
    }

    public void Execute(T value)
    {
        // Runs the callback synchronously on whichever thread calls Execute.
        _action(value);
    }
}

/// <summary>
/// Generic notification message container for a single value
/// </summary>
public class NotificationMessage<T> : GenericMessage<T>
{
    public NotificationMessage(object sender, T content, string notification)
        : base(content)
    {
        Sender = sender;
        Notification = notification;
    }

    public NotificationMessage(T content, string notification)
        : this(null, content, notification)
    {
    }

    public string Notification { get; }

    public object Sender { get; }
}

/// <summary>
/// Generic message container for a single value
/// </summary>
public class GenericMessage<T>
{
    public GenericMessage(T content)
    {
        Content = content;
    }

    public T Content { get; }
}
