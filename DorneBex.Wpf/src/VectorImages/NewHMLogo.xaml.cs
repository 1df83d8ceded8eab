/*
 * Code-behind for a XAML-defined user control whose constructor only loads its markup through
 * InitializeComponent and adds no behavior.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using MaterialDesignThemes.Wpf;
using Path = System.Windows.Shapes.Path;

namespace DorneBex.Wpf.VectorImages;
/// <summary>
/// Interaction logic for NewHMLogo.xaml
/// </summary>
public partial class NewHMLogo : UserControl
{


    public NewHMLogo()
    {
        
        InitializeComponent();
    }
}
