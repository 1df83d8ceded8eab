/*
 * Raises NavigatorChanged with AsyncEventArgs, so handlers can run asynchronously.
 */
using System;

namespace ELBELIA.Alta.Navigation;

public interface INavigatorChangeWatcher
{
    event EventHandler<AsyncEventArgs>? NavigatorChanged;
}
