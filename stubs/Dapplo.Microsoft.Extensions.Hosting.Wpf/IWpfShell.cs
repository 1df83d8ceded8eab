// Stand-in for Dapplo.Microsoft.Extensions.Hosting.Wpf's IWpfShell: marks a window as the application's shell.
namespace Dapplo.Microsoft.Extensions.Hosting.Wpf;

public interface IWpfShell
{
}
