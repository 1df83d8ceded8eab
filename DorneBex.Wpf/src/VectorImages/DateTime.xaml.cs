/*
 * Code-behind for a vector image; the constructor only loads its XAML.
 */
using System.Windows.Controls;

namespace DorneBex.Wpf.VectorImages;
public partial class DateTime : UserControl
{
    public DateTime() => InitializeComponent();
}
