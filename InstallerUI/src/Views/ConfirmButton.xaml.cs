/*
 * Code-behind for a XAML user control that only loads its markup.
 */
using System.Windows.Controls;

namespace InstallerUI.Views;

public partial class ConfirmButton : UserControl
{
    public ConfirmButton()
    {
        InitializeComponent();
    }
}
