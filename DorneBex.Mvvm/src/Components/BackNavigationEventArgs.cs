namespace DorneBex.Mvvm;

/// <summary>
/// Event arguments for back navigation.
/// </summary>
public class BackNavigationArgs : EventArgs
{
    /// <summary>
    /// Gets a <see cref="BackNavigationArgs" /> instance that signals the attached component to invalidate
    /// its canGoBack state and recheck to see if it can go back.
    /// </summary>
    public static BackNavigationArgs Invalidate { get; } = new();

    /// <summary>
    /// Gets or sets a value indicating whether the back navigation has been handled. Setting this to true
    /// signals the invoker that the back navigation has been accomplished.
    /// </summary>
    public bool Handled { get; set; }

    /// <summary>
    /// Gets a value indicating whether back navigation is requested.
    /// </summary>
    public bool IsBackNavigationRequested { get; }

    /// <summary>
    /// Gets or sets a value indicating whether back navigation was done (true) or not (false). If null, the
    /// invoking actor should perform the back navigation; otherwise, the value indicates whether the invoker
    /// should perform the back navigation or the event handler. This is useful for cases where multiple
    /// functions are responsible for performing back navigation, allowing the <see cref="BackNavigationArgs"/>
    /// to carry and relay that information to the actor.
    /// </summary>
    public bool? DidNavigate { get; set; }
}

/// <summary>
/// Event arguments for asynchronous back navigation.
/// </summary>
public class AsyncBackNavigationArgs : AsyncEventArgs
{
    /// <summary>
    /// Gets a <see cref="AsyncBackNavigationArgs" /> instance that signals the attached component to invalidate
    /// its canGoBack state and recheck to see if it can go back.
    /// </summary>
    public static AsyncBackNavigationArgs Invalidate { get; } = new();

    /// <summary>
    /// Gets or sets a value indicating whether the back navigation has been handled. Setting this to true
    /// signals the invoker that the back navigation has been accomplished.
    /// </summary>
    public bool Handled { get; set; }

    /// <summary>
    /// Gets a value indicating whether back navigation is requested.
    /// </summary>
    public bool IsBackNavigationRequested { get; }

    /// <summary>
    /// Gets or sets a value indicating whether back navigation was done (true) or not (false). If null, the
    /// invoking actor should perform the back navigation; otherwise, the value indicates whether the invoker
    /// should perform the back navigation or the event handler. This is useful for cases where multiple
    /// functions are responsible for performing back navigation, allowing the <see cref="AsyncBackNavigationArgs"/>
    /// to carry and relay that information to the actor.
    /// </summary>
    public bool? DidNavigate { get; set; }
}
