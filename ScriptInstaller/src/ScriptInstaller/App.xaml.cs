using System.Windows;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ScriptInstaller;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// The application's logger. It discards entries until UseServices has run.
    /// </summary>
    public static ILogger Logger { get; private set; } = NullLogger.Instance;

    /// <summary>
    /// Called by Program's AppConfigurer once the host's services exist.
    /// </summary>
    public void UseServices(IServiceProvider serviceProvider)
    {
        Logger = serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger<App>();
    }

    private void OnApplicationExit(object sender, ExitEventArgs e)
    {
        Logger.LogInformation("Application exit");
    }
}
