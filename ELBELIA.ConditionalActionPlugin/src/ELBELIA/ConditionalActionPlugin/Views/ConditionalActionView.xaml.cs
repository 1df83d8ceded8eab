/*
 * Code-behind for a user control; its only logic loads its XAML.
 */
namespace ELBELIA.ConditionalActionPlugin.Views;

public partial class ConditionalActionView:
    System.Windows.Controls.UserControl
{
    public ConditionalActionView()
    {
        InitializeComponent();
    }
}
