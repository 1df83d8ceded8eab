using System.Collections.Immutable;
using DorneBex.Core;
using DorneBex.Core.Timers;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;
using ELBELIA.Alta;
using ELBELIA.Devices;
using ELBELIA.Devices.VCG.Emulator.H2;
using ELBELIA.ServiceApp.ViewModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ELBELIA.ServiceApp.Tests;

/// <summary>
/// The service app's host as Program.Main composes it, less the WPF lifetime (and the Alta core
/// root, see below): the UI dispatcher runs inline, screens go to a recording presenter, and the CAN
/// port is the in-process H2 grain gauge emulator (DSP at 0x30, gateway at 0x32).
/// </summary>
internal sealed class ServiceAppHost : IAsyncDisposable
{
    private ServiceAppHost(IHost host, H2GrainGageEmulator emulator)
    {
        Host = host;
        Emulator = emulator;
    }

    public IHost Host { get; }

    public H2GrainGageEmulator Emulator { get; }

    public IServiceProvider Services => Host.Services;

    public RecordingPresenter Presenter { get; private set; } = null!;

    public static ServiceAppHost Build()
    {
        H2GrainGageEmulator? emulator = null;
        var host = new HostBuilder()
            .ConfigureServices((context, services) =>
            {
                LorroMexCompositionRoot.Compose(services);
                JsMvvmCompositionRoot.Compose(services);
                JsWpfCompositionRoot.Compose(services);
                // AltaCoreCompositionRoot is left out: its Compose names Alta view models that hold WPF
                // values (GridLength, Color), so it cannot be JIT-compiled where WPF is absent; the
                // service app's screens need none of its registrations.
                // ServiceAppCompositionRoot's registrations less the main window and its WPF
                // configurer: Compose names MainWindow, a WPF type, so it cannot run without WPF.
                ComposeServiceAppWithoutWindow(services);

                services.AddSingleton<IAsyncDispatcher, InlineDispatcher>();
                services.AddSingleton<ICanPortManager>(s =>
                {
                    emulator = new H2GrainGageEmulatorProvider(string.Empty, s.GetRequiredService<ITimerProvider>(),
                        s.GetRequiredService<ILoggerFactory>()).Create();
                    return new EmulatorPortManager(emulator);
                });
            })
            .Build();

        _ = host.Services.GetRequiredService<ICanPortManager>();
        return new ServiceAppHost(host, emulator!);
    }

    /// <summary>
    /// The lines of ServiceAppCompositionRoot.Compose other than the WPF window and configurer.
    /// </summary>
    private static void ComposeServiceAppWithoutWindow(IServiceCollection serviceCollection)
    {
        _ = serviceCollection.AddSingleton<AppSettings>();
        _ = serviceCollection.AddSingleton<IAppSettings>(s => s.GetRequiredService<AppSettings>());
        _ = serviceCollection.AddSingleton<CanPortManager>();
        _ = serviceCollection.AddSingleton<ICanPortManager>(s => s.GetRequiredService<CanPortManager>());
        _ = serviceCollection.AddSingleton<IAppServiceContainer, Program.PluginManagerAppServiceContainer>();
        _ = serviceCollection.AddSingleton<IApplication, Program.PluginManagerApplication>();
        _ = serviceCollection.AddSingleton<IAsyncApplicationServiceProvider, Program.ApplicationServiceProvider>();
        _ = serviceCollection.AddSingleton<ServiceAppViewModelFactory>();
        _ = serviceCollection.AddSingleton<IViewModelFactory>(s => s.GetRequiredService<ServiceAppViewModelFactory>());
        _ = serviceCollection.AddSingleton<ServiceAppViewFactory>();
        _ = serviceCollection.AddSingleton<IViewFactory>(s => s.GetRequiredService<ServiceAppViewFactory>());
        _ = serviceCollection.AddSingleton<ServiceAppViewModelLocator>();
        _ = serviceCollection.AddSingleton<IViewModelLocator>(s => s.GetRequiredService<ServiceAppViewModelLocator>());
        _ = serviceCollection.AddSingleton<ServiceAppViewNavigator>();
        _ = serviceCollection.AddSingleton<IViewNavigation>(s => s.GetRequiredService<ServiceAppViewNavigator>());
        _ = serviceCollection.AddTransient<DevicesViewModel>();
        _ = serviceCollection.AddTransient<MainViewModel>();
        _ = serviceCollection.AddTransient<ModuleViewModel>();
    }

    /// <summary>
    /// Attaches the main view model to a presenter, as the main window does, with a plain view for
    /// each screen instead of the WPF views.
    /// </summary>
    public MainViewModel AttachMainWindow()
    {
        var views = Services.GetRequiredService<IViewFactory>();
        views.Register<DevicesViewModel, TestView>(() => new TestView());
        views.Register<ModuleViewModel, TestView>(() => new TestView());
        views.Register<DspModuleViewModel, TestView>(() => new TestView());
        views.Register<UserNotificationViewModel, TestView>(() => new TestView());
        views.Register<ProgressViewModel, TestView>(() => new TestView());

        var main = Services.GetRequiredService<IViewModelLocator>().GetViewModel<MainViewModel>(ViewContext.Application);
        Presenter = new RecordingPresenter(Services.GetRequiredService<IAsyncDispatcher>());
        main.AttachViewPresenter(Presenter);
        return main;
    }

    /// <summary>
    /// The devices screen after a refresh, with every detected module's own refresh finished.
    /// </summary>
    public async Task<DevicesViewModel> RefreshedDevicesAsync()
    {
        var devices = Services.GetRequiredService<IViewModelLocator>().GetViewModel<DevicesViewModel>(ViewContext.None);
        await devices.RefreshModulesCommand.ExecuteAsync(null);
        await Until(() => devices.Modules.Count > 0 && devices.Modules.All(m => !m.IsBusy));
        return devices;
    }

    public static async Task Until(Func<bool> condition, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("Condition not reached");
            await Task.Delay(50);
        }
    }

    public async ValueTask DisposeAsync()
    {
        await Emulator.DisposeAsync();
        Host.Dispose();
    }
}

/// <summary>Hands out one connection to the emulated gauge as the CAN port.</summary>
internal sealed class EmulatorPortManager(H2GrainGageEmulator gauge) : ICanPortManager
{
    private readonly EmulatorConnection _port = new(gauge);

    public async Task<PortHandle> GetPort()
    {
        await _port.Open();
        return new PortHandle(_port, _ => { });
    }

    public Task ClosePort() => Task.CompletedTask;
}

/// <summary>
/// A connection to the emulated gauge. Whoever disposes the port (the grain gauge the settings
/// backup builds does) closes the connection, not the gauge, which stays powered as hardware would.
/// </summary>
internal sealed class EmulatorConnection(H2GrainGageEmulator gauge) : ICanPort
{
    public event EventHandler<CanDataReceivedEventArgs>? CanDataReceived
    {
        add => gauge.CanDataReceived += value;
        remove => gauge.CanDataReceived -= value;
    }

    public event EventHandler<CanErrorReceivedEventArgs>? CanErrorReceived
    {
        add => gauge.CanErrorReceived += value;
        remove => gauge.CanErrorReceived -= value;
    }

    public event EventHandler<CanFrameEventArgs>? CanFrameReceived
    {
        add => gauge.CanFrameReceived += value;
        remove => gauge.CanFrameReceived -= value;
    }

    public ImmutableList<byte> CommunicatingAddresses => gauge.CommunicatingAddresses;

    public bool IsOpen => gauge.IsOpen;

    public Task<bool> CheckConnection() => gauge.CheckConnection();

    public Task Open() => gauge.IsOpen ? Task.CompletedTask : gauge.Open();

    public ValueTask Write(byte canAddress, byte commandId, byte[] data) => gauge.Write(canAddress, commandId, data);

    public ValueTask Write(CanData data) => gauge.Write(data);

    public ValueTask Write(CanFrame frame) => ((ICanPort)gauge).Write(frame);

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

internal sealed class TestView : IView
{
    public IViewModel ViewModel { get; private set; } = null!;

    public void BindViewModel(IViewModel viewModel) => ViewModel = viewModel;
}

internal sealed class RecordingPresenter(IAsyncDispatcher dispatcher) : IViewPresenter
{
    public object? Content { get; private set; }
    public object? DialogContent { get; private set; }
    public object? NotificationContent { get; set; }
    public IAsyncDispatcher Dispatcher { get; } = dispatcher;

    public Task HideDialog(ScreenRequest request) { DialogContent = null; return Task.CompletedTask; }
    public Task HideView(ScreenRequest request) { Content = null; return Task.CompletedTask; }
    public Task ShowDialog(object? nativeView, ScreenRequest request) { DialogContent = nativeView; return Task.CompletedTask; }
    public Task ShowView(object? nativeView, ScreenRequest request) { Content = nativeView; return Task.CompletedTask; }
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
