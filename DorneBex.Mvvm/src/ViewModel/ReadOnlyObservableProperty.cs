using System.Reactive.Subjects;

namespace DorneBex.Mvvm.ViewModel;

/// <summary>
/// Replays values to late subscribers; disposing releases both the upstream subscription and the
/// subject.
/// </summary>
public sealed class ReadOnlyObservableProperty<T> : IDisposable, IObservable<T>
{
    private readonly IDisposable _disposable;
    private readonly ReplaySubject<T> _innerObservable;

    /// <summary>
    /// Each value from the source becomes the current Value, is replayed to subscribers and raises
    /// a change of propertyName on the view model.
    /// </summary>
    internal ReadOnlyObservableProperty(ViewModelBase viewModel, string propertyName, IObservable<T> observable)
    {
        _innerObservable = new ReplaySubject<T>(1);
        _disposable = observable.Subscribe(value =>
        {
            Value = value;
            _innerObservable.OnNext(value);
            ((INotifyPropertyChangedInjector)viewModel).InjectRaisePropertyChanged(propertyName);
        }, _innerObservable.OnError, _innerObservable.OnCompleted);
    }

    public void Dispose()
    {
        _disposable.Dispose();
        _innerObservable.Dispose();
    }

    public T Value { get; private set; } = default!;

    public IDisposable Subscribe(IObserver<T> observer) => _innerObservable.Subscribe(observer);
}
