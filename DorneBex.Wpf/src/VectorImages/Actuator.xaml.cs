/*
 * Code-behind for a XAML user control that only loads its markup.
 */
using System.Windows.Controls;

namespace DorneBex.Wpf.VectorImages;

public partial class Actuator :UserControl
{
    public Actuator()
    {
        InitializeComponent();
    }
}
