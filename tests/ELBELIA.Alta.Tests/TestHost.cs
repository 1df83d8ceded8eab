using System.Runtime.CompilerServices;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Core.IO;
using DorneBex.DataSync;
using DorneBex.DataSync.Model;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage;
using ELBELIA.Alta.Storage.DataSync;
using ELBELIA.Alta.Storage.System;
using ELBELIA.Alta.ViewModels;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ELBELIA.Alta.Tests;

/// <summary>
/// The data root (MirusPaths) and the user's folders for the whole run, set before first use.
/// </summary>
internal static class TestRoot
{
    public static readonly string Path = Directory.CreateTempSubdirectory("alta-tests").FullName;

    [ModuleInitializer]
    internal static void Initialize()
    {
        Environment.SetEnvironmentVariable("MIRUS_DATA_ROOT", Path);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(System.IO.Path.Combine(Path, "user")).FullName);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Path, true);
    }
}

/// <summary>
/// The host as Program.Main builds it, less the WPF application, window and lifetime: the
/// dispatcher runs inline, every view model gets a plain view, and the shell is attached to a
/// presenter that records what it shows, as the main window does.
/// </summary>
internal sealed class AltaHost : IDisposable
{
    public AltaHost(Action<IServiceCollection>? configure = null)
    {
        Host = Program.CreateHostBuilder([], CoreComposition.Compose)
            .ConfigureServices(services =>
            {
                services.AddSingleton<IAsyncDispatcher, InlineDispatcher>();
                services.AddSingleton<IViewFactory, TestViewFactory>();
                configure?.Invoke(services);
            })
            .Build();
        Shell = Services.GetRequiredService<MainWindowViewModel>();
        Shell.AttachViewPresenter(new RecordingPresenter());
        NotificationHub.UserNotificationRequest += OnUserNotification;
    }

    public IHost Host { get; }

    public IServiceProvider Services => Host.Services;

    public MainWindowViewModel Shell { get; }

    public List<UserNotification> Notifications { get; } = [];

    /// <summary>Waits for the user notification with the given caption (some are posted without being awaited).</summary>
    public async Task<bool> HasNotification(string caption)
    {
        for (var attempt = 0; attempt < 100; attempt++)
        {
            lock (Notifications)
            {
                if (Notifications.Any(n => n.Caption == caption))
                    return true;
            }

            await Task.Delay(50);
        }

        return false;
    }

    public IViewModel? CurrentViewModel => Shell.CurrentScreen?.GetViewModel();

    /// <summary>
    /// A local map made as the map factory makes one (its colour, a WPF value, aside), registered
    /// and activated through the program's map manager.
    /// </summary>
    public async Task<MapProjectIdentifier> ActivateNewMap(string name)
    {
        var registry = Services.GetRequiredService<IProjectRegistry>();
        var path = (await registry.GetProjectFilePath(name + "-id", name))!.ChangeExtension(".hmdb");
        path.Parent.Touch();
        var info = new LocalStorageInfo(name, string.Empty, name + "-id", true, (string)path, ProjectUser.LocalUser.Id, "#000000", 249, "/");
        using (var storage = await GeoMapStorage.CreateLocal(info, ProjectUser.LocalUser, Services.GetRequiredService<IAuthorizationTokenProvider>(), NullLoggerFactory.Instance))
        {
            await storage.UpdateMapInfo(new MapInfo(name, new MapSize(4, 4), new PlotPosition(1, 1)));
        }

        await registry.AddOrReplaceStorageInfo(info, false);
        var map = info.ToMapProjectIdentifier();
        await Services.GetRequiredService<IMapProjectManager>().ActivateMap(map, SubMapIdentifier.None);
        return map;
    }

    public void Dispose()
    {
        NotificationHub.UserNotificationRequest -= OnUserNotification;
        Shell.AttachViewPresenter(null!);
        Host.Dispose();
        Mvvm.Current = null!;
    }

    private void OnUserNotification(object? sender, NotificationEventArgs<UserNotification> e)
    {
        lock (Notifications)
            Notifications.Add(e.Notification);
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

/// <summary>A plain view for any view model, in place of the WPF ones the registerers name.</summary>
internal sealed class TestViewFactory : IViewFactory
{
    public IView GetViewForViewModel<TViewModel>() where TViewModel : IDisposable => new TestView();
    public IView GetViewForViewModel(Type viewModelType) => new TestView();
    public void Register<TViewModel, TView>() where TViewModel : IDisposable where TView : IView { }
    public void Register<TViewModel, TView>(Func<TView> creator) where TViewModel : IDisposable where TView : IView { }
    public IView CreateView<TView>() where TView : IView, new() => new TView();
}

internal sealed class TestView : IView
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

/// <summary>
/// Test stand-in for an interface: each call runs the handler given for its member name; any other
/// call returns a default (a completed task for asynchronous members).
/// </summary>
public class StandIn : System.Reflection.DispatchProxy
{
    private Dictionary<string, Func<object?[], object?>> _handlers = [];

    public static T Create<T>(Dictionary<string, Func<object?[], object?>> handlers) where T : class
    {
        var proxy = Create<T, StandIn>();
        ((StandIn)(object)proxy)._handlers = handlers;
        return proxy;
    }

    protected override object? Invoke(System.Reflection.MethodInfo? method, object?[]? args)
    {
        if (_handlers.TryGetValue(method!.Name, out var handler))
            return handler(args ?? []);

        var type = method.ReturnType;
        if (type == typeof(void)) return null;
        if (type == typeof(Task)) return Task.CompletedTask;
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
        {
            var result = type.GenericTypeArguments[0];
            return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(result)
                .Invoke(null, [result.IsValueType ? Activator.CreateInstance(result) : null]);
        }

        return type.IsValueType ? Activator.CreateInstance(type) : null;
    }
}
