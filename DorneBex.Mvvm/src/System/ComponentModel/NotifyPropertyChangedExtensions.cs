/*
 * Wraps PropertyChanged as an observable of its event arguments, and each subscription attaches
 * its own handler to the source.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace System.ComponentModel;

public static class NotifyPropertyChangedExtensions
{
	public static IObservable<PropertyChangedEventArgs> ObservePropertyChanged(this INotifyPropertyChanged notifyPropertyChanged)
	{
		return Observable.Create<PropertyChangedEventArgs>(observer =>
		{
			void OnPropertyChanged(object? sender, PropertyChangedEventArgs args) => observer.OnNext(args);
			notifyPropertyChanged.PropertyChanged += OnPropertyChanged;

			// Disposing the subscription removes that same handler, so the source object stops
			// holding a reference to the observer.
			return Disposable.Create(() => notifyPropertyChanged.PropertyChanged -= OnPropertyChanged);
		});
	}
}
