/*
 * Builds the program side of a start for view-model tests. It builds a dependency container from
 * the composition root and replaces the dispatcher, application and view model factory with
 * synchronous test versions. It then creates a ViewHost and a ViewNavigationHandler over a
 * presenter that only remembers what it was asked to show. The assembly attribute makes every test
 * in this assembly run one at a time.
 */
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorneBex.Mvvm.Tests;

/// <summary>
/// The program side of a start, as the programs' own roots give it: a container with
/// JsMvvmCompositionRoot, a view model factory over the container, a locator, a view host and the
/// navigation handler. Dispatcher, application and presenter are plain test stand-ins.
/// </summary>
internal sealed class TestHost : IAsyncDisposable
{
    /// <summary>
    /// registerViews lets a test add view registrations after the notification view and before the
    /// ViewHost is created over the factory.
    /// </summary>
    public TestHost(Action<ViewFactory>? registerViews = null)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        JsMvvmCompositionRoot.Compose(services);
        services.AddSingleton<IAsyncDispatcher, InlineDispatcher>();
        services.AddSingleton<IApplication, InlineApplication>();
        services.AddSingleton<IViewModelFactory, ContainerViewModelFactory>();
        services.AddSingleton<IViewModelLocator, ViewModelLocator>();
        // Registered as a singleton, so the views registered below are the ones the ViewHost uses.
        services.AddSingleton<ViewFactory>();
        // Transient: each resolution creates a new view model.
        services.AddTransient<SampleScreenViewModel>();
        Services = services.BuildServiceProvider();

        Views = Services.GetRequiredService<ViewFactory>();
        // User notifications always get a TestView.
        Views.Register<UserNotificationViewModel, TestView>();
        registerViews?.Invoke(Views);
        // The presenter casts this IDispatcher to IAsyncDispatcher, so the registered dispatcher
        // must implement both or the cast throws InvalidCastException.
        Presenter = new RecordingPresenter(Services.GetRequiredService<IDispatcher>());
        var locator = Services.GetRequiredService<IViewModelLocator>();
        var loggerFactory = Services.GetRequiredService<ILoggerFactory>();
        ViewHost = new ViewHost(Views, Presenter, locator, loggerFactory.CreateLogger<ViewHost>());
        Handler = new ViewNavigationHandler(ViewHost, locator, loggerFactory);
    }

    public ServiceProvider Services { get; }
    public ViewFactory Views { get; }
    public RecordingPresenter Presenter { get; }
    public ViewHost ViewHost { get; }
    public ViewNavigationHandler Handler { get; }

    /// <summary>
    /// The handler is disposed first, then notifications are switched off, then the container is
    /// disposed. The ViewHost was not created by the container, so disposing the container does not
    /// dispose it.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Handler.Dispose();
        ViewHost.ShowUserNotifications = false;
        await Services.DisposeAsync();
    }
}

public sealed class SampleScreenViewModel : ScreenViewModel<SampleScreenMessage>
{
}

/// <summary>
/// This message and OtherScreenMessage are two distinct message types that target the same screen
/// view model, both with ViewContext.None.
/// </summary>
public sealed class SampleScreenMessage : ScreenChangeMessage<SampleScreenViewModel>
{
    public SampleScreenMessage() : base(ViewContext.None)
    {
    }
}

public sealed class OtherScreenMessage : ScreenChangeMessage<SampleScreenViewModel>
{
    public OtherScreenMessage() : base(ViewContext.None)
    {
    }
}

internal sealed class ContainerViewModelFactory(IServiceProvider serviceProvider) : IViewModelFactory
{
    /// <summary>
    /// GetRequiredService throws if the view model type was never registered; here only
    /// SampleScreenViewModel and whatever the composition root adds can be resolved.
    /// </summary>
    public T CreateViewModel<T>() where T : IViewModel => serviceProvider.GetRequiredService<T>();

    /// <summary>
    /// The cast throws if the resolved object is not an IViewModel.
    /// </summary>
    public IViewModel CreateViewModel(Type viewModelType) => (IViewModel)serviceProvider.GetRequiredService(viewModelType);
}

public sealed class TestView : IView
{
    public IViewModel ViewModel { get; private set; } = null!;

    /// <summary>
    /// Keeps the bound view model so a test can reach it through the shown view.
    /// </summary>
    public void BindViewModel(IViewModel viewModel) => ViewModel = viewModel;
}

/// <summary>
/// Keeps only the last view and dialog shown; hiding clears them whatever the request.
/// </summary>
internal sealed class RecordingPresenter(IDispatcher dispatcher) : IViewPresenter
{
    public object? Content { get; private set; }
    public object? DialogContent { get; private set; }
    public object? NotificationContent { get; set; }
    public IAsyncDispatcher Dispatcher { get; } = (IAsyncDispatcher)dispatcher;

    public Task HideDialog(ScreenRequest request) { DialogContent = null; return Task.CompletedTask; }
    public Task HideView(ScreenRequest request) { Content = null; return Task.CompletedTask; }
    public Task ShowDialog(object? nativeView, ScreenRequest request) { DialogContent = nativeView; return Task.CompletedTask; }
    public Task ShowView(object? nativeView, ScreenRequest request) { Content = nativeView; return Task.CompletedTask; }
}

/// <summary>
/// Runs every action at once on the calling thread, and CheckAccess always answers true. Overloads
/// that return tasks hand back the action's own task.
/// </summary>
internal sealed class InlineDispatcher : IAsyncDispatcher
{
    public void BeginInvoke(Action action) => action();
    public bool CheckAccess() => true;
    public void Invoke(Action action) => action();
    public T Invoke<T>(Func<T> action) => action();
    public Task BeginInvoke(Func<Task> action) => action();
    public Task Invoke(Func<Task> action) => action();
    public Task<T> Invoke<T>(Func<Task<T>> action) => action();
}

/// <summary>
/// Info and Ioc are null, so code that reads them fails in these tests.
/// </summary>
internal sealed class InlineApplication : IApplication
{
    public ApplicationPlatform Platform => ApplicationPlatform.Unspecified;
    public IAssemblyInfo Info => null!;
    public IAppServiceContainer Ioc => null!;
    public bool IsMainThread => true;
    public void BeginInvokeOnUI(Action action) => action();
    public void InvokeOnUI(Action action) => action();
    /// <summary>
    /// The action runs before the task is returned, so an exception is thrown to the caller rather
    /// than carried in a faulted task; the same holds for the last overload.
    /// </summary>
    public Task InvokeOnUIAsync(Action action) { action(); return Task.CompletedTask; }
    public Task InvokeOnUIAsync(Func<Task> action) => action();
    public Task<T> InvokeOnUIAsync<T>(Func<Task<T>> action) => action();
    public Task<T> InvokeOnUIAsync<T>(Func<T> action) => Task.FromResult(action());
}
