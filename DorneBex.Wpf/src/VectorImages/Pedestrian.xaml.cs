using System.Windows;
using System.Windows.Controls;


namespace DorneBex.Wpf.VectorImages
{
    /// <summary>
    /// Interaction logic for Pedestrian.xaml
    /// </summary>
    public partial class Pedestrian : UserControl
    {
        public Pedestrian()
        {
            // InitializeComponent loads the vector drawing from Pedestrian.xaml; removing it
            // leaves the control empty.
            InitializeComponent();
        }
    }
}
