// Stand-in for Dapplo.Microsoft.Extensions.Hosting.Wpf's hosted WPF thread: starts the application on an STA thread and ties it to the host.
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Dapplo.Microsoft.Extensions.Hosting.Wpf;

internal sealed class WpfHostedService : IHostedService
{
    private readonly WpfBuilder _wpfBuilder;
    private readonly IServiceProvider _serviceProvider;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly TaskCompletionSource _exited = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private Application? _application;

    public WpfHostedService(WpfBuilder wpfBuilder, IServiceProvider serviceProvider, IHostApplicationLifetime lifetime)
    {
        _wpfBuilder = wpfBuilder;
        _serviceProvider = serviceProvider;
        _lifetime = lifetime;
    }

    /// <summary>Completes once the application is created, initialized and its windows are shown.</summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() => RunApplication(started)) { IsBackground = true, Name = "WPF UI" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return started.Task;
    }

    /// <summary>Shuts the application down (if it still runs) and waits for its thread to leave Run.</summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        if (_application is not { } application)
        {
            return Task.CompletedTask;
        }

        application.Dispatcher.BeginInvoke(() => application.Shutdown());
        return _exited.Task.WaitAsync(cancellationToken);
    }

    private void RunApplication(TaskCompletionSource started)
    {
        try
        {
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(Dispatcher.CurrentDispatcher));
            var application = _wpfBuilder.ApplicationType is null
                ? new Application()
                : (Application)_serviceProvider.GetRequiredService(_wpfBuilder.ApplicationType);
            if (_wpfBuilder.ShutdownMode is { } shutdownMode)
            {
                application.ShutdownMode = shutdownMode;
            }

            foreach (var wpfService in _serviceProvider.GetServices<IWpfService>())
            {
                wpfService.Initialize(application);
            }

            foreach (var windowType in _wpfBuilder.WindowTypes)
            {
                ((Window)_serviceProvider.GetRequiredService(windowType)).Show();
            }

            _application = application;
        }
        catch (Exception e)
        {
            started.TrySetException(e);
            _exited.TrySetResult();
            return;
        }

        started.TrySetResult();
        try
        {
            _application.Run();
        }
        finally
        {
            _exited.TrySetResult();
            if (_wpfBuilder.IsLifetimeLinked)
            {
                _lifetime.StopApplication();
            }
        }
    }
}
