// Stand-in for Dapplo.Microsoft.Extensions.Hosting.Wpf's IWpfService: called on the UI thread with the new application.
using System.Windows;

namespace Dapplo.Microsoft.Extensions.Hosting.Wpf;

public interface IWpfService
{
    /// <summary>Called on the UI thread once the application exists, before the windows are shown.</summary>
    void Initialize(Application application);
}
