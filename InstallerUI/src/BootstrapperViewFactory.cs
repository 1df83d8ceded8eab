/*
 * Wraps a ViewFactory so that view creation goes through an IAsyncDispatcher. Both
 * GetViewForViewModel overloads and CreateView pass the inner factory call to the dispatcher's
 * Invoke and return its result. The two Register overloads call the inner factory directly on the
 * caller's thread.
 */
using DorneBex.Core;
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;
using System;

namespace InstallerUI;

[Injectable(InjectAs.Singleton)]
[Injectable<IViewFactory>(InjectAs.ForwardSingleton)]
[method: Inject]
public class BootstrapperViewFactory( 
        IAsyncDispatcher dispatcher,
        ILogger<ViewFactory> logger
    ) :
    IViewFactory
{
    #region Private Variables
    /// <summary>
    /// A null dispatcher fails here with ArgumentNullException, not later on the first view
    /// request.
    /// </summary>
    private readonly IAsyncDispatcher _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
    /// <summary>
    /// The inner factory is created here rather than injected, so it holds the registrations that
    /// later lookups through this instance resolve.
    /// </summary>
    private readonly ViewFactory _factory = new(logger);
    #endregion

    #region IViewFactory
    public IView GetViewForViewModel<TViewModel>() where TViewModel : IDisposable
    {
        return _dispatcher.Invoke(() =>
        {
            return _factory.GetViewForViewModel<TViewModel>();
        });
    }

    public IView GetViewForViewModel(Type viewModelType)
    {
        return _dispatcher.Invoke(() =>
        {
            return _factory.GetViewForViewModel(viewModelType);
        });
    }

    public void Register<TViewModel, TView>()
        where TViewModel : IDisposable
        where TView : IView
    {
        _factory.Register<TViewModel, TView>();
    }

    public void Register<TViewModel, TView>(Func<TView> creator)
        where TViewModel : IDisposable
        where TView : IView
    {
        _factory.Register<TViewModel, TView>(creator);
    }
    #endregion

    public IView CreateView<TView>() where TView : IView, new()
    {
        return _dispatcher.Invoke(() =>
        {
            return _factory.CreateView<TView>();
        });
    }
}
