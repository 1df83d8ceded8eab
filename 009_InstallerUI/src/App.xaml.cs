using System.Windows;

namespace InstallerUI
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public App()
        {
            // Loads App.xaml, whose x:Class must stay InstallerUI.App.
            InitializeComponent();
        }
    }
}
