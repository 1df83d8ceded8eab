/*
 * Routes Rx observables onto a UI dispatcher by wrapping the dispatcher in an
 * ApplicationUIScheduler. Schedulers are cached per dispatcher, so the application overloads,
 * which read application.Dispatcher, share one scheduler with the dispatcher overloads.
 */
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using DorneBex.Mvvm;

namespace ELBELIA.Alta;

public static class ObservableSchedulerExtensions
{
  /// <summary>
  /// Under a race GetOrAdd may build a second scheduler, but only one is stored and handed to every
  /// caller.
  /// </summary>
  private static readonly System.Collections.Concurrent.ConcurrentDictionary<IAsyncDispatcher, IScheduler> Schedulers = new();

  public static IObservable<T> ObserveOnUI<T>( this IObservable<T> observable, IAsyncApplicationServiceProvider application )
  {
    IScheduler scheduler = Schedulers.GetOrAdd( application.Dispatcher, a => new ApplicationUIScheduler( a ) );
    return observable.ObserveOn( scheduler );
  }

  public static IObservable<T> ObserveOnUI<T>( this IObservable<T> observable, IAsyncDispatcher dispatcher )
  {
    IScheduler scheduler = Schedulers.GetOrAdd( dispatcher, a => new ApplicationUIScheduler( a ) );
    return observable.ObserveOn( scheduler );
  }

  /// <summary>
  /// Unlike ObserveOnUI, this moves subscription and disposal onto the UI scheduler, not the
  /// delivery of items.
  /// </summary>
  public static IObservable<T> SubscribeOnUI<T>( this IObservable<T> observable, IAsyncApplicationServiceProvider application )
  {
    IScheduler scheduler = Schedulers.GetOrAdd( application.Dispatcher, a => new ApplicationUIScheduler( a ) );
    return observable.SubscribeOn( scheduler );
  }

  public static IObservable<T> SubscribeOnUI<T>( this IObservable<T> observable, IAsyncDispatcher dispatcher )
  {
    IScheduler scheduler = Schedulers.GetOrAdd( dispatcher, a => new ApplicationUIScheduler( a ) );
    return observable.SubscribeOn( scheduler );
  }
}
