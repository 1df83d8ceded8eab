/*
 * Event args where Cancel can be set freely but Handled can only be switched on.
 */
namespace System;

public class AsyncCancelEventArgs : AsyncEventArgs
{
    public bool Cancel { get; set; }
}

public class AsyncHandledEventArgs : AsyncEventArgs
{
    public bool Handled { get; private set; }

    public void SetHandled()
        => Handled = true;
}
