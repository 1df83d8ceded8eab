using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using DorneBex.CodeGen;
using DorneBex.Core;
using DorneBex.Core.IO;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;
using ELBELIA.Alta;
using ELBELIA.Alta.Plugins;
using ELBELIA.PluginManager;
using ELBELIA.PluginManager.ViewModels;
using ELBELIA.Plugins;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PluginManager.Tests;

/// <summary>
/// The temporary plugin root: MirusPaths.Current and PluginManagerPaths.Current read their root from MIRUS_DATA_ROOT
/// once, so the whole run shares one folder, emptied before each test.
/// </summary>
internal static class TestRoot
{
    private static readonly DirectoryPath Root = new(Directory.CreateTempSubdirectory("pluginmanager-tests").FullName);

    [ModuleInitializer]
    internal static void PointDataRootAtTemporaryFolder()
    {
        Environment.SetEnvironmentVariable("MIRUS_DATA_ROOT", Root.FullPath);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Root.DeleteRecursive();
    }

    public static MirusPaths Paths => MirusPaths.Current;

    public static DirectoryPath InstalledManifests => Paths.GetSpecialPath(MirusPaths.SpecialPath.PluginsDirectory);

    public static void Clear()
    {
        Paths.ApplicationDataRoot.DeleteRecursive();
        Paths.ApplicationDataRoot.Touch();
    }

    public static PluginManifest InstallManifest(string token, bool disabled = false)
    {
        var manifest = new PluginManifest
        {
            PluginId = Guid.NewGuid(),
            PluginName = token + " plugin",
            DisplayName = token.ToUpperInvariant(),
            PluginToken = token,
            PluginVersion = new Version(1, 2, 3),
            MinimumMirusVersion = new Version(1, 0),
            RelativeInstallPath = token,
            PluginFileType = PluginFileType.Python,
            PluginDataFiles = [token + ".py"],
            Disabled = disabled,
        };
        manifest.Save(PluginManifestHelper.GetInstallPath(manifest, Paths));
        return manifest;
    }

    /// <summary>A fresh folder for a test's own files, beside the data root.</summary>
    public static DirectoryPath CreateFolder() => Root.Combine("files-" + Guid.NewGuid().ToString("N")).Touch();
}

/// <summary>
/// The host as Program.Main builds it, less what needs WPF (the application, its main window, the WPF lifetime, the
/// Alta core composition): the
/// dispatcher runs inline, and navigation goes straight to the main window's view model, which is what
/// PluginManagerViewNavigator finds through the WPF main window.
/// </summary>
internal sealed class ComposedHost : IDisposable
{
    public ComposedHost()
    {
        Host = new HostBuilder()
            .ConfigureServices(collection =>
            {
                LorroMexCompositionRoot.Compose(collection);
                JsMvvmCompositionRoot.Compose(collection);
                JsWpfCompositionRoot.Compose(collection);
                // AltaCoreCompositionRoot is left out: its Compose names Alta view models that hold WPF values, so it
                // cannot run where WPF is absent. Of its registrations the plugin manager's screens need the paths
                // (MirusPathsComposition's line).
                collection.AddSingleton(_ => MirusPaths.Current);
                HmPluginsCompositionRoot.Compose(collection);
                PluginManagerCompositionRoot.Compose(collection);
                // PluginInstallerCompositionRoot's registrations, but the main window.
                collection.AddSingleton<PluginManagerViewModelFactory>();
                collection.AddSingleton<IViewModelFactory>(s => s.GetRequiredService<PluginManagerViewModelFactory>());
                collection.AddSingleton<PluginManagerViewFactory>();
                collection.AddSingleton<IViewFactory>(s => s.GetRequiredService<PluginManagerViewFactory>());
                collection.AddSingleton<PluginManagerViewModelLocator>();
                collection.AddSingleton<IViewModelLocator>(s => s.GetRequiredService<PluginManagerViewModelLocator>());
                collection.AddSingleton<IAppServiceContainer, Program.PluginManagerAppServiceContainer>();
                collection.AddSingleton<IApplication, Program.PluginManagerApplication>();
                collection.AddSingleton<IAsyncApplicationServiceProvider, Program.ApplicationServiceProvider>();
                collection.AddSingleton<ILogger>(s => s.GetRequiredService<ILoggerFactory>().CreateLogger("PluginManager"));
                collection.AddViewRegisterer<PluginManagerViewRegisterer>();

                collection.AddSingleton<IAsyncDispatcher, InlineDispatcher>();
                collection.AddSingleton<IViewNavigation>(_ => MainWindow);
            })
            .Build();

        // Plain views in place of the WPF ones the registerers name.
        var views = Services.GetRequiredService<IViewFactory>();
        views.Register<ProgressViewModel, TestView>(() => new TestView());
        views.Register<UserNotificationViewModel, TestView>(() => new TestView());
        views.Register<InstallPluginViewModel, TestView>(() => new TestView());
        views.Register<PluginListViewModel, TestView>(() => new TestView());
        views.Register<PluginActivateLocalViewModel, TestView>(() => new TestView());

        // The main window's view model, attached to its presenter, as the WPF application's start does.
        MainWindow = Services.GetRequiredService<IViewModelLocator>().GetViewModel<MainWindowViewModel>(ViewContext.Application);
        MainWindow.AttachViewPresenter(new RecordingPresenter());

        NotificationHub.UserNotificationRequest += OnUserNotification;
    }

    public IHost Host { get; }

    public IServiceProvider Services => Host.Services;

    public MainWindowViewModel MainWindow { get; }

    /// <summary>The user notifications raised, in order.</summary>
    public List<UserNotification> Notifications { get; } = [];

    /// <summary>Waits for the user notification with the given caption (some are posted without being awaited).</summary>
    public async Task<UserNotification> WaitForNotification(string caption)
    {
        for (var attempt = 0; attempt < 100; attempt++)
        {
            lock (Notifications)
            {
                if (Notifications.FirstOrDefault(n => n.Caption == caption) is { } notification)
                {
                    return notification;
                }
            }

            await Task.Delay(50);
        }

        throw new TimeoutException($"No notification '{caption}' among [{string.Join(", ", Notifications.Select(n => n.Caption))}].");
    }

    public void Dispose()
    {
        NotificationHub.UserNotificationRequest -= OnUserNotification;
        MainWindow.AttachViewPresenter(null);
        MainWindow.Dispose();
        Host.Dispose();
        // The application the next host builds registers itself again.
        DorneBex.Mvvm.Mvvm.Current = null!;
    }

    private void OnUserNotification(object? sender, NotificationEventArgs<UserNotification> e)
    {
        lock (Notifications)
        {
            Notifications.Add(e.Notification);
        }
    }
}

/// <summary>
/// The WPF dispatcher's stand-in for a test body: one thread whose synchronization context brings every continuation
/// back to it, as the UI thread does.
/// </summary>
internal static class UiThread
{
    public static void Run(Func<Task> body)
    {
        ExceptionDispatchInfo? failure = null;
        var thread = new Thread(() =>
        {
            var context = new SingleThreadContext();
            SynchronizationContext.SetSynchronizationContext(context);
            var task = body();
            task.ContinueWith(_ => context.Complete(), TaskScheduler.Default);
            context.Pump();
            if (task.Exception is { } exception)
            {
                failure = ExceptionDispatchInfo.Capture(exception.InnerException ?? exception);
            }
        });
        thread.Start();
        if (!thread.Join(TimeSpan.FromMinutes(2)))
        {
            throw new TimeoutException("The test body did not finish.");
        }

        failure?.Throw();
    }

    private sealed class SingleThreadContext : SynchronizationContext
    {
        private readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> _queue = new();

        public override void Post(SendOrPostCallback d, object? state)
        {
            try
            {
                _queue.Add((d, state));
            }
            catch (InvalidOperationException)
            {
                // The body has finished; late continuations run where they are.
                d(state);
            }
        }

        public void Complete() => _queue.CompleteAdding();

        public void Pump()
        {
            foreach (var (callback, state) in _queue.GetConsumingEnumerable())
            {
                callback(state);
            }
        }
    }
}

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

public sealed class TestView : IView
{
    public IViewModel ViewModel { get; private set; } = null!;

    public void BindViewModel(IViewModel viewModel) => ViewModel = viewModel;
}

internal sealed class RecordingPresenter : IViewPresenter
{
    public object? Content { get; private set; }
    public object? DialogContent { get; private set; }
    public object? NotificationContent { get; set; }
    public IAsyncDispatcher Dispatcher { get; } = new InlineDispatcher();

    public Task HideDialog(ScreenRequest request) { DialogContent = null; return Task.CompletedTask; }
    public Task HideView(ScreenRequest request) { Content = null; return Task.CompletedTask; }
    public Task ShowDialog(object? nativeView, ScreenRequest request) { DialogContent = nativeView; return Task.CompletedTask; }
    public Task ShowView(object? nativeView, ScreenRequest request) { Content = nativeView; return Task.CompletedTask; }
}
