/*
 * Code-behind for an icon user control; it only loads its XAML.
 */
namespace ELBELIA.ConditionalActionPlugin.Views;

public partial class PageIcon: System.Windows.Controls.UserControl
{
    public PageIcon()
    {
        InitializeComponent();
    }
}
