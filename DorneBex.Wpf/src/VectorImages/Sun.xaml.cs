/*
 * Vector icon control whose constructor only loads its markup through InitializeComponent.
 */
using System.Windows.Controls;

namespace DorneBex.Wpf.VectorImages;

public partial class Sun : UserControl
{
    public Sun()
    {
        InitializeComponent();
    }
}
