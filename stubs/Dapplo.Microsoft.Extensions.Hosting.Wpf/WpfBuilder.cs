// Stand-in for Dapplo.Microsoft.Extensions.Hosting.Wpf's builder: what ConfigureWpf and UseWpfLifetime set for one host.
using System.Windows;

namespace Dapplo.Microsoft.Extensions.Hosting.Wpf;

internal sealed class WpfBuilder : IWpfBuilder
{
    public Type? ApplicationType { get; private set; }

    public List<Type> WindowTypes { get; } = [];

    /// <summary>Set by UseWpfLifetime: the host stops when the application exits.</summary>
    public bool IsLifetimeLinked { get; set; }

    public ShutdownMode? ShutdownMode { get; set; }

    public IWpfBuilder UseApplication<TApplication>() where TApplication : Application
    {
        ApplicationType = typeof(TApplication);
        return this;
    }

    public IWpfBuilder UseWindow<TWindow>() where TWindow : Window
    {
        WindowTypes.Add(typeof(TWindow));
        return this;
    }
}
