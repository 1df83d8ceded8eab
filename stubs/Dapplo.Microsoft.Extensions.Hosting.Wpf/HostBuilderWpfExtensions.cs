// Stand-in for Dapplo.Microsoft.Extensions.Hosting.Wpf's host builder extensions: ConfigureWpf and UseWpfLifetime.
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;

namespace Dapplo.Microsoft.Extensions.Hosting.Wpf;

public static class HostBuilderWpfExtensions
{
    /// <summary>
    /// Runs the WPF application on its own STA thread as a hosted service; the application and the
    /// windows are resolved from the container (registered here as singletons) on that thread.
    /// </summary>
    public static IHostBuilder ConfigureWpf(this IHostBuilder hostBuilder, Action<IWpfBuilder>? configureAction = null)
    {
        configureAction?.Invoke(GetWpfBuilder(hostBuilder));
        return hostBuilder;
    }

    /// <summary>Ends the host when the WPF application exits.</summary>
    public static IHostBuilder UseWpfLifetime(this IHostBuilder hostBuilder, ShutdownMode shutdownMode = ShutdownMode.OnLastWindowClose)
    {
        var wpfBuilder = GetWpfBuilder(hostBuilder);
        wpfBuilder.IsLifetimeLinked = true;
        wpfBuilder.ShutdownMode = shutdownMode;
        return hostBuilder;
    }

    private static WpfBuilder GetWpfBuilder(IHostBuilder hostBuilder)
    {
        if (hostBuilder.Properties.TryGetValue(typeof(WpfBuilder), out var value))
        {
            return (WpfBuilder)value;
        }

        var wpfBuilder = new WpfBuilder();
        hostBuilder.Properties[typeof(WpfBuilder)] = wpfBuilder;
        hostBuilder.ConfigureServices(services =>
        {
            services.AddSingleton(wpfBuilder);
            if (wpfBuilder.ApplicationType is not null)
            {
                services.TryAddSingleton(wpfBuilder.ApplicationType);
            }

            foreach (var windowType in wpfBuilder.WindowTypes)
            {
                services.TryAddSingleton(windowType);
            }

            services.AddHostedService<WpfHostedService>();
        });
        return wpfBuilder;
    }
}
