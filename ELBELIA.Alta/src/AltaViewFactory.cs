/*
 * Wraps an inner ViewFactory so that each call that builds a view runs inside the async
 * dispatcher's Invoke and returns the result to the caller. Registrations go straight to the inner
 * factory, which this wrapper creates itself with the given logger.
 */
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta;

/// <summary>
/// The view-model-to-view mappings of the registerers; views are WPF objects, so they are created
/// through the UI dispatcher.
/// </summary>
public class AltaViewFactory : IViewFactory
{
    private readonly IAsyncDispatcher _dispatcher;
    private readonly ViewFactory _factory;

    public AltaViewFactory(IAsyncDispatcher dispatcher, ILogger<ViewFactory> logger)
    {
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _factory = new ViewFactory(logger);
    }

    public IView GetViewForViewModel<TViewModel>() where TViewModel : IDisposable =>
        _dispatcher.Invoke(() => _factory.GetViewForViewModel<TViewModel>());

    public IView GetViewForViewModel(Type viewModelType) =>
        _dispatcher.Invoke(() => _factory.GetViewForViewModel(viewModelType));

    /// <summary>
    /// A registration only records a mapping and creates no view, so it is not sent through the
    /// dispatcher.
    /// </summary>
    public void Register<TViewModel, TView>() where TViewModel : IDisposable where TView : IView =>
        _factory.Register<TViewModel, TView>();

    public void Register<TViewModel, TView>(Func<TView> creator) where TViewModel : IDisposable where TView : IView =>
        _factory.Register<TViewModel, TView>(creator);

    public IView CreateView<TView>() where TView : IView, new() =>
        _dispatcher.Invoke(() => _factory.CreateView<TView>());
}
