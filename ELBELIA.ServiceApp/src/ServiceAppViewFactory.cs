using DorneBex.Core;
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;

namespace ELBELIA.ServiceApp
{
    /// <summary>
    /// IViewFactory forwards to this one singleton, so registrations made through either go to the
    /// same store.
    /// </summary>
    [Injectable(InjectAs.Singleton)]
    [Injectable<IViewFactory>(InjectAs.ForwardSingleton)]
    public class ServiceAppViewFactory : IViewFactory
    {
        private readonly IAsyncDispatcher _dispatcher;
        private readonly ViewFactory _factory;

        public ServiceAppViewFactory(IAsyncDispatcher dispatcher, ILogger<ViewFactory> logger)
        {
            _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
            // The wrapped factory holds the view-model-to-view mappings; this class adds UI-thread
            // marshalling on top.
            _factory = new ViewFactory(logger);
        }

        /// <summary>
        /// Load a view by the view-model type.
        /// </summary>
        public IView GetViewForViewModel<TViewModel>() where TViewModel : IDisposable
        {
            // Views are WPF objects and must be created on the UI thread, so creation goes through
            // the dispatcher.
            return _dispatcher.Invoke(() => _factory.GetViewForViewModel<TViewModel>());
        }

        /// <Inheritdoc />
        public IView GetViewForViewModel(Type viewModelType)
        {
            return _dispatcher.Invoke(() => _factory.GetViewForViewModel(viewModelType));
        }

        /// <summary>
        /// Register a view directly by the type of the view-model.
        /// </summary>
        /// <typeparam name="TViewModel">The view-model type to load by</typeparam>
        /// <typeparam name="TView">The view type to load</typeparam>
        public void Register<TViewModel, TView>() where TViewModel : IDisposable where TView : IView
        {
            // Registering does not go through the dispatcher, so registration and view creation
            // can run on different threads.
            _factory.Register<TViewModel, TView>();
        }

        /// <summary>
        /// Register a view directly by the type of the view-model with a custom creator
        /// </summary>
        /// <typeparam name="TViewModel">The view-model type to load by</typeparam>
        /// <typeparam name="TView">The view type to load</typeparam>
        /// <param name="creator">The creator method to use for constructing views</param>
        public void Register<TViewModel, TView>(Func<TView> creator) where TViewModel : IDisposable where TView : IView
        {
            _factory.Register<TViewModel, TView>(creator);
        }

        /// <Inheritdoc />
        public IView CreateView<TView>() where TView : IView, new()
        {
            return _dispatcher.Invoke(() => _factory.CreateView<TView>());
        }
    }
}
