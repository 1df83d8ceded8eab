/*
 * Code-behind for a vector image that derives from Button, so it behaves as a button.
 */
using System.Windows.Controls;

namespace DorneBex.Wpf.VectorImages;

public partial class HomeButton : Button
{
    public HomeButton() => InitializeComponent();
}
