/*
 * Base for diagnostic panels that build their view on demand. Each read of View calls the
 * subclass's CreateView, records the view model so Dispose can release it, and starts view
 * initialization on a background task that is not awaited. When initialization ends, whether it
 * succeeded or failed, ViewLoaded is set and OnViewLoaded runs; a failure is logged and shown as
 * an error toast.
 */
using System.Collections.Generic;
using System.Reactive.Disposables;
using AsyncAwaitBestPractices;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.Plugins;

public abstract class DiagnosticViewProvider : IDiagnosticViewProvider, IDisposable
{
    /// <summary>
    /// Holds every view model created so far; nothing removes entries, so repeated View reads keep
    /// adding to it.
    /// </summary>
    private readonly List<IViewModel> _viewModels = [];
    /// <summary>
    /// Owns the same view models as the list above and disposes them together.
    /// </summary>
    private readonly CompositeDisposable _compositeDisposable = [];
    private readonly WinViewBuilder _winViewBuilder;

    public DiagnosticViewProvider(IViewFactory viewFactory, IViewModelLocator viewModelLocator, ILoggerFactory loggerFactory)
    {
        ArgumentNullException.ThrowIfNull(viewFactory);
        ArgumentNullException.ThrowIfNull(viewModelLocator);
        ArgumentNullException.ThrowIfNull(loggerFactory);

        ViewFactory = viewFactory;
        ViewModelLocator = viewModelLocator;
        // The logger category is the concrete subclass type, not this base class.
        Logger = loggerFactory.CreateLogger(GetType());

        _winViewBuilder = new WinViewBuilder(viewFactory, viewModelLocator);
    }

    protected IReadOnlyList<IViewModel> ViewModels => _viewModels;

    protected IViewFactory ViewFactory { get; }

    protected IViewModelLocator ViewModelLocator { get; }

    protected ILogger Logger { get; }

    #region ITecPanelItem Members

    public bool ViewLoaded { get; private set; }

    /// <summary>
    /// Not cached: every read builds a new view and starts its own initialization.
    /// </summary>
    public DorneBex.Mvvm.IView View => this.GetView();

    #endregion

    #region IDisposable Members

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Disposing the composite disposes all tracked view models; any added afterwards are disposed
    /// immediately by the composite.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            _compositeDisposable.Dispose();
        }
    }
    #endregion

    protected virtual void OnViewLoaded(DorneBex.Mvvm.IView view)
    {
    }

    private DorneBex.Mvvm.IView GetView()
    {
        var view = CreateView();

        if (view.ViewModel != null)
        {
            _viewModels.Add(view.ViewModel);
            _compositeDisposable.Add(view.ViewModel);
        }

        var task = Task.Run(async () =>
        {
            // The builder returns a tuple whose second item is the initialization task awaited
            // below.
            var (_, viewInitTask) = await _winViewBuilder.InitializeViewWithLifecycle(view, view.ViewModel).ConfigureAwait(false);

            try
            {
                // View was just resolved through locator and has not been activated; 
                // Activate view so it shows whatever is last set while not activated
                await viewInitTask.ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Setting panel item {Type} failed while initializing", GetType());
                await ToastNotification.ShowError($"The diagnostic view for {GetType()} failed to load").ConfigureAwait(false);
            }
            finally
            {
                // Set in finally, so it becomes true even when initialization failed; it and
                // OnViewLoaded run on the background task, not the caller's thread.
                ViewLoaded = true;
                OnViewLoaded(view);
            }
        });
        Action<Exception>? onException = null;
        bool canExecute = false;
        // Passes no exception callback; because nothing awaits the task, GetView returns the view
        // before initialization completes.
        task.SafeFireAndForget(onException, canExecute);

        return view;
    }

    protected abstract DorneBex.Mvvm.IView CreateView();

    public abstract DorneBex.Wpf.ButtonIcons Icon { get; }

    public abstract string DisplayName { get; }
    public abstract int SortOrder { get; }

    public abstract bool IsAdvancedEnabled { get; set; }
}
