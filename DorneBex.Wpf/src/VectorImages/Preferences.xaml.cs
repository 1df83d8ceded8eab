/*
 * Vector icon control; its constructor only loads the markup through InitializeComponent.
 */
using System.Windows.Controls;

namespace DorneBex.Wpf.VectorImages;

public partial class Preferences : UserControl
{
    public Preferences()
    {
        InitializeComponent();
    }
}
