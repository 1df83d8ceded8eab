using System.Windows;
using System.Windows.Controls;


namespace DorneBex.Wpf.VectorImages
{
    /// <summary>
    /// Interaction logic for Placemark.xaml
    /// </summary>
    public partial class Placemark : UserControl
    {
        public Placemark()
        {
            // InitializeComponent loads the vector drawing from Placemark.xaml; removing it leaves
            // the control empty.
            InitializeComponent();
        }
    }
}
