using System.Windows;
using System.Windows.Controls;

namespace ELBELIA.ServiceApp.Views;

/// <summary>
/// Interaction logic for DspModuleButtonsView.xaml
/// </summary>
public partial class DspModuleButtonsView : UserControl
{
    /// <summary>
    /// Loads the XAML layout.
    /// </summary>
    public DspModuleButtonsView()
    {
        InitializeComponent();
    }
}
