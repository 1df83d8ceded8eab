using System.Windows;

namespace InstallerUI
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        // App.xaml is loaded once, by AppConfigurer, when the host has created the application.
    }
}
