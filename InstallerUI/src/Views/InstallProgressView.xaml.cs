/*
 * WPF control tagged with AutoView for InstallProgressViewModel; its constructor only loads the
 * XAML markup.
 */
using InstallerUI.ViewModels;
using DorneBex.Core;
using UserControl = System.Windows.Controls.UserControl;

namespace InstallerUI.Views
{
    [AutoView(typeof(InstallProgressViewModel))]
    public partial class InstallProgressView : UserControl
    {
        public InstallProgressView()
        {
            InitializeComponent();
        }
    }
}
