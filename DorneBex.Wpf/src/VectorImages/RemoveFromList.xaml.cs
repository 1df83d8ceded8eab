/*
 * Vector icon control that loads its markup, then sets its Foreground to dim gray.
 */
using System.Windows.Controls;
using System.Windows.Media;

namespace DorneBex.Wpf.VectorImages;

public partial class RemoveFromList : UserControl
{
    public RemoveFromList()
    {
        InitializeComponent();
        Foreground = Brushes.DimGray;
    }
}
