using System.Windows.Controls;

namespace ScriptInstaller.Views;

/// <summary>
/// Interaction logic for InstallationManifestView.xaml
/// </summary>
public partial class InstallationManifestView : UserControl
{
    public InstallationManifestView()
    {
        InitializeComponent();
    }
}
