/*
 * Code-behind for a user control that only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace ELBELIA.ServiceApp.Views;

public partial class DspModuleView : UserControl
{
    public DspModuleView()
    {
        InitializeComponent();
    }
}
