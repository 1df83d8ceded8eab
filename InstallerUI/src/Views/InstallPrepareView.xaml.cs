/*
 * WPF control tagged with AutoView for InstallPrepareViewModel; its constructor only loads the
 * XAML markup.
 */
using InstallerUI.ViewModels;
using DorneBex.Core;
using System.Windows.Controls;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

namespace InstallerUI.Views
{
    [AutoView(typeof(InstallPrepareViewModel))]
    public partial class InstallPrepareView : UserControl
    {
        public InstallPrepareView()
        {
            // Builds the element tree from the XAML; controls named in the markup stay null until
            // this call runs.
            InitializeComponent();
        }
    }
}
