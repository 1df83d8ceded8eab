/*
 * WPF control tagged with AutoView for LaunchViewModel; its constructor only loads the XAML
 * markup.
 */
using InstallerUI.ViewModels;
using DorneBex.Core;
using UserControl = System.Windows.Controls.UserControl;

namespace InstallerUI.Views
{
    [AutoView(typeof(LaunchViewModel))]
    public partial class LaunchView : UserControl
    {
        public LaunchView()
        {
            InitializeComponent();
        }
    }
}
