/*
 * Code-behind for a vector image control; construction just loads the XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorneBex.Wpf.VectorImages;

public partial class GeodeTM : UserControl
{
    public GeodeTM() => InitializeComponent();
}
