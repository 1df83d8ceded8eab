// Stand-in for Dapplo.Microsoft.Extensions.Hosting.Wpf's IWpfBuilder: names the application and window types to start.
using System.Windows;

namespace Dapplo.Microsoft.Extensions.Hosting.Wpf;

public interface IWpfBuilder
{
    IWpfBuilder UseApplication<TApplication>() where TApplication : Application;

    IWpfBuilder UseWindow<TWindow>() where TWindow : Window;
}
