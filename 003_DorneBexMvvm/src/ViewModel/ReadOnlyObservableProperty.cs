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

    public void Dispose()
    {
        _disposable.Dispose();
        _innerObservable.Dispose();
    }

    public T Value { get; private set; } = default!;

    public IDisposable Subscribe(IObserver<T> observer) => _innerObservable.Subscribe(observer);
}
